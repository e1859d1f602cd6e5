/*
 * Immutable record of whether a package is installed and whether its systemd unit is active.
 */
namespace MelnoLia.AMS.Models;
public sealed record DetectedHostService(string PackageName, bool IsInstalled, string SystemdUnit, bool IsUnitActive);
