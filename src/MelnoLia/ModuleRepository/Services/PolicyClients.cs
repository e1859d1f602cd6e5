/*
 * Declares three read-only policy lookups, all implemented by one HTTP client. Each call builds a
 * query path and goes through the base GetJsonAsync, so a 404 yields an empty list and other
 * failures throw. The include-null flag is always sent, while optional ids are appended only when
 * present.
 */
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.ModuleRepository.Services;

/// <summary>Modules pinned per tenant, and the platform default (null tenant).</summary>
public interface ITenantTargetPolicyClient
{
    Task<IReadOnlyList<TenantTargetPolicyDto>> ListAsync(Guid? tenantId, bool includeNullTenant, CancellationToken ct = default);
}

/// <summary>The roles an agent belongs to.</summary>
public interface IAgentRoleClient
{
    Task<IReadOnlyList<AgentRoleDto>> ListForAgentAsync(Guid agentId, CancellationToken ct = default);
}

/// <summary>Modules pinned per role.</summary>
public interface IRoleTargetPolicyClient
{
    Task<IReadOnlyList<RoleTargetPolicyDto>> ListAsync(Guid? roleId, Guid? agentId, bool includeNullRole, CancellationToken ct = default);
}

/// <summary>The three policy lists over the repository's HTTP API.</summary>
public class RepositoryPolicyClient : RepositoryHttpClient, ITenantTargetPolicyClient, IAgentRoleClient, IRoleTargetPolicyClient
{
    public RepositoryPolicyClient(HttpClient httpClient, RepositoryConfiguration repository)
        : base(httpClient, repository)
    {
    }

    /// <summary>
    /// This ListAsync and the role one differ by parameter list, so each implicitly implements its
    /// own interface.
    /// </summary>
    public async Task<IReadOnlyList<TenantTargetPolicyDto>> ListAsync(Guid? tenantId, bool includeNullTenant, CancellationToken ct = default) =>
        await GetJsonAsync<List<TenantTargetPolicyDto>>(
            $"api/tenant-target-policies?includeNullTenant={includeNullTenant}{Query("tenantId", tenantId)}", ct) ?? new();

    public async Task<IReadOnlyList<AgentRoleDto>> ListForAgentAsync(Guid agentId, CancellationToken ct = default) =>
        await GetJsonAsync<List<AgentRoleDto>>($"api/agents/{agentId}/roles", ct) ?? new();

    /// <summary>
    /// Example: roleId null, agentId set, includeNullRole true gives
    /// "api/role-target-policies?includeNullRole=True&amp;agentId={agentId}", since bool
    /// interpolates as True or False.
    /// </summary>
    public async Task<IReadOnlyList<RoleTargetPolicyDto>> ListAsync(Guid? roleId, Guid? agentId, bool includeNullRole, CancellationToken ct = default) =>
        await GetJsonAsync<List<RoleTargetPolicyDto>>(
            $"api/role-target-policies?includeNullRole={includeNullRole}{Query("roleId", roleId)}{Query("agentId", agentId)}", ct) ?? new();

    /// <summary>
    /// Returns an empty string for null, otherwise "&amp;name=id" with the Guid in its default
    /// hyphenated form.
    /// </summary>
    private static string Query(string name, Guid? value) => value is Guid id ? $"&{name}={id}" : "";
}
