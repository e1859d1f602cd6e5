namespace MelnoLia.AMS.Services;

/// <summary>
/// Registered by AddMelnoLiaAMS for hosts that inject it; nothing in AMS calls into it, so it holds
/// no members of its own.
/// </summary>
public class EndpointService
{
}
