namespace MelnoLia.AMS.Models;

/// <summary>
/// An application registered with the platform (App mode); <see cref="Services.DomainContext"/> takes its id.
/// </summary>
public class AppRegistration
{
    public string Id { get; set; } = string.Empty;
}
