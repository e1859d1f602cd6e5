namespace MelnoLia.AMS.Models;

/// <summary>
/// A queued operation against a module.
/// </summary>
public sealed record ModuleJob(string JobId, string Action, string ModuleId, string? RequiredVersion, string? Channel);
