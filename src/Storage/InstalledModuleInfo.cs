/*
 * Describes one installed module version: id, version, install time and assembly file names.
 */
namespace MelnoLia.AMS.Storage;

public class InstalledModuleInfo
{
    public required string ModuleId { get; init; }
    public required string Version { get; init; }
    public DateTime InstalledDate { get; init; }
    public List<string> Assemblies { get; init; } = new List<string>();
}
