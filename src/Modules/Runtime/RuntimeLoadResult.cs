namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>Outcome of a runtime module load attempt.</summary>
public sealed record RuntimeLoadResult(
    bool Ok,
    string? ModuleName,
    string? Error);
