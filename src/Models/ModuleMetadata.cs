namespace MelnoLia.AMS.Models;

/// <summary>
/// What the host records about a registered module.
/// </summary>
public class ModuleMetadata
{
    public string Name { get; set; } = string.Empty;
    public Version Version { get; set; } = new(1, 0, 0);
    public string? Description { get; set; }
    /// <summary>Assembly (or module folder) name the module was loaded from; null for modules registered in DI.</summary>
    public string? AssemblyName { get; set; }
    public string? TypeName { get; set; }
    public bool IsBuiltIn { get; set; }
}
