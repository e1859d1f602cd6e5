using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Desired-state reconciler. When an agent reports (connect or
/// re-advertise), we compute what the agent <i>should</i> have under
/// host-gated distribution, diff that against what it actually has
/// installed (its advertisement), and issue the install/upgrade/
/// uninstall jobs needed to converge.
/// </summary>
public sealed class AgentPluginReconcilerService : IAgentPluginReconciler
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAgentJobDispatcher _dispatcher;
    private readonly ILogger<AgentPluginReconcilerService> _logger;

    public AgentPluginReconcilerService(
        IServiceScopeFactory scopeFactory,
        IAgentJobDispatcher dispatcher,
        ILogger<AgentPluginReconcilerService> logger)
    {
        _scopeFactory = scopeFactory;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>
    /// Drive one agent's installed set toward desired.
    /// <para>
    /// Effective desired state = <b>role layer</b> (Agent↔Role → RoleTargetPolicy
    /// union) + <b>tenant</b> (TenantTargetPolicy) + <b>platform
    /// default</b> (TenantTargetPolicy with TenantId = null). Role wins
    /// on conflict; conflicts between roles are logged as warnings.
    /// </para>
    /// </summary>
    public async Task ReconcileAgentAsync(
        Guid agentId,
        Guid? tenantId,
        IReadOnlyList<AdvertisedPlugin> actual,
        CancellationToken ct = default)
    {
        // Policy clients come from a fresh scope on each call, and they are disposed when this
        // method returns, so nothing resolved here outlives one reconcile.
        using var scope = _scopeFactory.CreateScope();
        var policyClient = scope.ServiceProvider.GetRequiredService<ITenantTargetPolicyClient>();
        // Nullable GetService for IAgentRoleClient + IRoleTargetPolicyClient
        // so callers with older wiring still work.
        var roleClient = scope.ServiceProvider.GetService<IAgentRoleClient>();
        // If either role service is missing, the role layer stays empty and only tenant and
        // platform pins apply.
        var rolePolicyClient = scope.ServiceProvider.GetService<IRoleTargetPolicyClient>();

        // --- Fetch policy layers ---
        var platformPolicies = await policyClient.ListAsync(tenantId: null, includeNullTenant: true, ct: ct);
        // With no tenant the tenant layer is empty, so platform defaults cover every module that
        // roles do not pin.
        var tenantPolicies   = tenantId is Guid tid
            ? await policyClient.ListAsync(tenantId: tid, includeNullTenant: false, ct: ct)
            : Array.Empty<TenantTargetPolicyDto>();

        // --- Role layer: union of all Roles the agent belongs to ---
        var roleEffectivePins =
            new Dictionary<(string Module, string Channel), EffectivePin>(
                capacity: 16,
                comparer: EqualityComparer<(string, string)>.Create(
                    (a, b) => StringComparer.OrdinalIgnoreCase.Equals(a.Item1, b.Item1) &&
                              StringComparer.OrdinalIgnoreCase.Equals(a.Item2, b.Item2),
                    obj => HashCode.Combine(
                        StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1),
                        StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2))));
        // Both parts of the key ignore case, matching the case-insensitive maps used further down,
        // so "Foo"/"Stable" and "foo"/"stable" are one pin.
        if (roleClient is not null && rolePolicyClient is not null)
        {
            var roles = await roleClient.ListForAgentAsync(agentId, ct);
            foreach (var role in roles)
            {
                var rolePolicies = await rolePolicyClient.ListAsync(
                    roleId: role.Id, agentId: null, includeNullRole: false, ct: ct);
                foreach (var p in rolePolicies)
                {
                    var key = (p.ModuleId, p.Channel);
                    if (!roleEffectivePins.TryGetValue(key, out var existing))
                    {
                        roleEffectivePins[key] = new EffectivePin(
                            p.ModuleId, p.Channel, p.RequiredVersion, Source: role.Name);
                        continue;
                    }
                    // Conflict — different roles pin different versions.
                    // Higher wins (simple semver compare); the override is
                    // logged so operators can see why an agent's got an
                    // unexpected version and fix the Role mapping rather
                    // than debugging install behaviour.
                    if (CompareVersions(p.RequiredVersion, existing.RequiredVersion) > 0)
                    {
                        _logger.LogWarning(
                            "Role-pin conflict on module={Module} channel={Channel}: " +
                            "role={NewRole} v{NewVer} overrides role={OldRole} v{OldVer}",
                            p.ModuleId, p.Channel,
                            role.Name, p.RequiredVersion,
                            existing.Source, existing.RequiredVersion);
                        roleEffectivePins[key] = new EffectivePin(
                            p.ModuleId, p.Channel, p.RequiredVersion, Source: role.Name);
                    }
                    // else: existing wins, keep it and silently merge.
                }
            }
        }

        var desired = BuildDesiredState(roleEffectivePins, platformPolicies, tenantPolicies);
        // Only the case where both sets are empty returns early. An empty desired set with modules
        // advertised falls through and uninstalls every one of them, including when every policy
        // list comes back empty.
        if (desired.Count == 0 && actual.Count == 0)
        {
            // nothing to do, nothing currently there.
            return;
        }

        _logger.LogDebug(
            "Reconciling agent {AgentId}: {DesiredCount} desired module(s), {ActualCount} advertised",
            agentId, desired.Count, actual.Count);

        // ToDictionary throws if two advertised plugins have names that differ only in case.
        var actualMap = actual.ToDictionary(p => p.PluginName, StringComparer.OrdinalIgnoreCase);
        var desiredIds = new HashSet<string>(desired.Keys, StringComparer.OrdinalIgnoreCase);

        // Desired → for each, install or upgrade
        foreach (var (moduleId, effective) in desired)
        {
            // Jobs are awaited one after another, so an exception from the dispatcher stops the
            // remaining installs and all the uninstalls.
            if (!actualMap.TryGetValue(moduleId, out var installed))
            {
                await Dispatch(agentId, "install", moduleId, effective.RequiredVersion, effective.Channel, ct);
                continue;
            }

            switch (ClassifyVersionDelta(installed.Version, effective.RequiredVersion))
            {
                case VersionAction.Upgrade:
                    await Dispatch(agentId, "upgrade", moduleId, effective.RequiredVersion, effective.Channel, ct);
                    break;

                case VersionAction.DowngradeSkip:
                    // Never auto-downgrade. Log for operator attention;
                    // they can uninstall+install explicitly if they really
                    // want to roll a module back.
                    _logger.LogWarning(
                        "Agent {AgentId} has {Module}@{Actual} which is newer than desired {Required}; auto-downgrade skipped",
                        agentId, moduleId, installed.Version, effective.RequiredVersion);
                    break;

                case VersionAction.None:
                default:
                    // Version matches already — leave as-is. Channel
                    // change alone is not actionable (next reinstall
                    // at the right version will bring it to desired).
                    break;
            }
        }

        // Extra on the agent that isn't in desired → uninstall.
        // A module that's no longer in the policy set should not
        // linger indefinitely on the endpoint.
        foreach (var plugin in actual)
        {
            // The set ignores case, so an advertised "foo" is kept when "Foo" is desired.
            if (desiredIds.Contains(plugin.PluginName)) continue;
            await Dispatch(agentId, "uninstall", plugin.PluginName, version: null, channel: null, ct);
        }
    }

    // ------------------------------------------------------------------
    // helpers
    // ------------------------------------------------------------------

    private Task Dispatch(
        Guid agentId, string action, string moduleId,
        string? version, string? channel, CancellationToken ct)
    {
        _logger.LogDebug(
            "Agent {AgentId}: dispatching {Action} for {ModuleId}@{Version}",
            agentId, action, moduleId, version ?? "-");
        // The "N" format gives 32 hex digits without hyphens, and each call gets a new id, so
        // repeated reconciles send new jobs rather than reuse old ones.
        var job = new ModuleJob(
            JobId: Guid.NewGuid().ToString("N"),
            Action: action,
            ModuleId: moduleId,
            RequiredVersion: version,
            Channel: channel);
        return _dispatcher.DispatchToAgentAsync(agentId, job, ct);
    }

    /// <summary>
    /// Build the effective set by walking outer-to-inner; inner layers
    /// override outer for the same module. Platform defaults are the
    /// weakest ("where nothing else is configured"), tenant is the
    /// middle layer, role is strongest (host/role-based = most
    /// endpoint-specific).
    /// </summary>
    private static Dictionary<string, EffectivePin> BuildDesiredState(
        Dictionary<(string Module, string Channel), EffectivePin> roleLayer,
        IReadOnlyList<TenantTargetPolicyDto> platform,
        IReadOnlyList<TenantTargetPolicyDto> tenant)
    {
        // Keys ignore case, so pins that differ only in case collapse into one. Role pins for one
        // module on several channels reduce to whichever is enumerated last.
        var merged = new Dictionary<string, EffectivePin>(StringComparer.OrdinalIgnoreCase);
        // Seed with role layer (strongest) — a later pin for the same
        // module overwrites an earlier one; conflict logging for
        // multi-role contention happened in ReconcileAgentAsync.
        foreach (var (_, pin) in roleLayer)
            merged[pin.ModuleId] = pin;
        // Tenant fills in whatever role didn't pin.
        foreach (var p in tenant)
            if (!merged.ContainsKey(p.ModuleId))
                merged[p.ModuleId] = new EffectivePin(p.ModuleId, p.Channel, p.RequiredVersion, "tenant");
        // Platform default is weakest — strictly only modules neither
        // role nor tenant pinned.
        foreach (var p in platform)
            if (!merged.ContainsKey(p.ModuleId))
                merged[p.ModuleId] = new EffectivePin(p.ModuleId, p.Channel, p.RequiredVersion, "platform-default");
        return merged;
    }

    /// <summary>
    /// Describes what to do given the installed version and the required
    /// version. Uses <see cref="System.Version"/> parsing when both
    /// parse (common case — semver-ish "1.2.3"); for non-semver version
    /// strings that differ, it treats the required version as an upgrade.
    /// </summary>
    private static VersionAction ClassifyVersionDelta(string actual, string required)
    {
        // Identical strings return None before parsing, so equal non-numeric versions such as
        // "1.2.3-beta" are left alone.
        if (string.Equals(actual, required, StringComparison.OrdinalIgnoreCase))
            return VersionAction.None;

        // Version.TryParse takes only 2 to 4 numeric parts, so "1.2.3-beta" or "7" goes to the
        // fallback, where any difference counts as an upgrade.
        if (Version.TryParse(actual, out var actVer) &&
            Version.TryParse(required, out var reqVer))
        {
            return actVer.CompareTo(reqVer) switch
            {
                < 0 => VersionAction.Upgrade,
                > 0 => VersionAction.DowngradeSkip,
                _   => VersionAction.None,
            };
        }

        // non-semver: we can't meaningfully compare, so we trust that
        // if the version strings don't match, the operator's desired
        // version is what they asked for — call it an upgrade.
        return VersionAction.Upgrade;
    }

    /// <summary>Simple semver compare for role-pin conflict resolution. Falls back to string order for non-semver.</summary>
    private static int CompareVersions(string a, string b)
    {
        if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb))
            return va.CompareTo(vb);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One pin with its origin — surfaced in log messages so operators
    /// can see which layer won a pin conflict.
    /// </summary>
    private readonly record struct EffectivePin(
        string ModuleId, string Channel, string RequiredVersion, string Source);

    private enum VersionAction { None, Upgrade, DowngradeSkip }
}
