using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>Agents reconcile their plug-ins over the hub.</summary>
public class AgentTests
{
    private static readonly Guid Tenant = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid Agent = Guid.Parse("22222222-2222-2222-2222-222222222222");

    [Fact]
    public async Task Agent_advertising_its_plugins_receives_the_jobs_that_converge_it()
    {
        // Pins: a platform default of Alpha 1.0.0 (null tenant), a tenant pin of Beta 2.0.0, and
        // the agent in two roles that pin Gamma at 1.0.0 and 1.5.0.
        await using var server = await StubServer.StartAsync(data => File.WriteAllText(Path.Combine(data, "policies.json"), $$"""
            { "tenantPins": [ { "tenantId": null, "moduleId": "Alpha", "channel": "stable", "requiredVersion": "1.0.0" },
                              { "tenantId": "{{Tenant}}", "moduleId": "Beta", "channel": "stable", "requiredVersion": "2.0.0" } ],
              "agentRoles": { "{{Agent}}": [ { "id": "aaaaaaaa-0000-0000-0000-000000000001", "name": "web" },
                                               { "id": "aaaaaaaa-0000-0000-0000-000000000002", "name": "db" } ] },
              "rolePins": [ { "roleId": "aaaaaaaa-0000-0000-0000-000000000001", "moduleId": "Gamma", "channel": "stable", "requiredVersion": "1.0.0" },
                            { "roleId": "aaaaaaaa-0000-0000-0000-000000000002", "moduleId": "Gamma", "channel": "stable", "requiredVersion": "1.5.0" } ] }
            """));
        // A double underscore maps to a colon, so the host reads AMS:EnableAgentReconciler as
        // true. The variable is process-wide, so it is set before the host is built and cleared
        // once the server has started.
        Environment.SetEnvironmentVariable("AMS__EnableAgentReconciler", "true");
        await using var factory = StartTests.Host(Support.TempDir(), null, ("ModuleRepository:DefaultRepositoryUrl", server.Url));
        // Reading Server builds and starts the host while the variable is still set.
        _ = factory.Server;
        Environment.SetEnvironmentVariable("AMS__EnableAgentReconciler", null);
        var jobs = new ConcurrentQueue<ModuleJob>();
        await using var agent = new HubConnectionBuilder()
            .WithUrl(new Uri(factory.Server.BaseAddress, "hubs/agents"), o =>
            {
                // Hub traffic goes through the in-memory test server. Long polling is used because
                // WebSockets would not pass through this handler.
                o.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // The handler is registered before StartAsync, so a job sent right after connecting is not
        // missed.
        agent.On<ModuleJob>("ReceiveModuleJob", jobs.Enqueue);
        await agent.StartAsync();

        // The agent reports Alpha 2.0.0 (above its 1.0.0 pin), Beta 1.0.0 (below its 2.0.0 pin)
        // and Delta (not pinned). Gamma is missing, and its higher role pin is 1.5.0.
        await agent.InvokeAsync("AgentCapabilitiesAdvertisement", new AgentCapabilitiesAdvertisement(Agent, Tenant,
            [new("Alpha", "2.0.0", "h"), new("Beta", "1.0.0", "h"), new("Delta", "1.0.0", "h")]));

        // Jobs arrive over the hub after the advertisement, so the test waits for three before
        // comparing.
        await Support.Eventually(() => jobs.Count >= 3);
        // Alpha gets no job. Delta has no version, which leaves a trailing space here because this
        // string is not trimmed.
        Assert.Equal(["install Gamma 1.5.0", "uninstall Delta ", "upgrade Beta 2.0.0"],
            jobs.Select(j => $"{j.Action} {j.ModuleId} {j.RequiredVersion}").Order());
    }

    /// <summary>
    /// Stands in for all three policy clients. It ignores the include flags and agentId and returns
    /// only the pins whose owner equals the id asked for, so a null-owner pin comes back only when
    /// null is asked for.
    /// </summary>
    private sealed class Policies(TenantTargetPolicyDto[] tenantPins, RoleTargetPolicyDto[] rolePins, AgentRoleDto[] roles)
        : ITenantTargetPolicyClient, IAgentRoleClient, IRoleTargetPolicyClient
    {
        public Task<IReadOnlyList<TenantTargetPolicyDto>> ListAsync(Guid? tenantId, bool includeNullTenant, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<TenantTargetPolicyDto>>(tenantPins.Where(p => p.TenantId == tenantId).ToList());
        /// <summary>
        /// Every role is returned whatever the agent id.
        /// </summary>
        public Task<IReadOnlyList<AgentRoleDto>> ListForAgentAsync(Guid agentId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AgentRoleDto>>(roles);
        public Task<IReadOnlyList<RoleTargetPolicyDto>> ListAsync(Guid? roleId, Guid? agentId, bool includeNullRole, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<RoleTargetPolicyDto>>(rolePins.Where(p => p.RoleId == roleId).ToList());
    }

    private sealed class Jobs : IAgentJobDispatcher
    {
        public List<string> Sent { get; } = new();
        public Task DispatchToAgentAsync(Guid agentId, ModuleJob job, CancellationToken ct = default)
        {
            // TrimEnd drops the space left by an empty version, so an uninstall reads "uninstall
            // A".
            Sent.Add($"{job.Action} {job.ModuleId} {job.RequiredVersion}".TrimEnd());
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The agent is put into every role that has a role pin. The fake serves as all three clients
    /// in a fresh provider, because the reconciler takes a scope factory. The recorded jobs come
    /// back sorted.
    /// </summary>
    private static async Task<List<string>> Reconcile(TenantTargetPolicyDto[] tenantPins, RoleTargetPolicyDto[] rolePins, params AdvertisedPlugin[] actual)
    {
        // The role name is just the first four characters of its id; only the id links a role to
        // its pins.
        var roles = rolePins.Select(p => p.RoleId!.Value).Distinct().Select(id => new AgentRoleDto(id, id.ToString()[..4])).ToArray();
        var policies = new Policies(tenantPins, rolePins, roles);
        var services = new ServiceCollection()
            .AddSingleton<ITenantTargetPolicyClient>(policies).AddSingleton<IAgentRoleClient>(policies).AddSingleton<IRoleTargetPolicyClient>(policies)
            .BuildServiceProvider();
        var jobs = new Jobs();
        await new AgentPluginReconcilerService(services.GetRequiredService<IServiceScopeFactory>(), jobs,
            NullLogger<AgentPluginReconcilerService>.Instance).ReconcileAgentAsync(Agent, Tenant, actual);
        return jobs.Sent.Order().ToList();
    }

    private static TenantTargetPolicyDto Pin(Guid? tenant, string module, string version) => new(tenant, module, "stable", version);
    /// <summary>
    /// RolePin(1, ...) gives 00000001-0000-0000-0000-000000000000, so each role number is a
    /// distinct id.
    /// </summary>
    private static RoleTargetPolicyDto RolePin(int role, string module, string version) => new(new Guid(role, 0, 0, new byte[8]), module, "stable", version);

    [Fact]
    public async Task Role_pins_beat_tenant_pins_which_beat_the_platform_default_and_the_higher_role_pin_wins()
    {
        // For M, the role pins 3.0 and 2.5 beat tenant 2.0 and default 1.0, and the higher one,
        // 3.0, wins. For N, tenant 2.0 beats default 1.0. O has only its default. Nothing is
        // advertised, so all three are installs.
        Assert.Equal(["install M 3.0", "install N 2.0", "install O 1.0"], await Reconcile(
            [Pin(null, "M", "1.0"), Pin(Tenant, "M", "2.0"), Pin(Tenant, "N", "2.0"), Pin(null, "N", "1.0"), Pin(null, "O", "1.0")],
            [RolePin(1, "M", "3.0"), RolePin(2, "M", "2.5")]));
        // The higher role pin wins even when it is listed second.
        Assert.Equal(["install M 2.5"], await Reconcile([], [RolePin(1, "M", "2.0"), RolePin(2, "M", "2.5")]));
    }

    [Fact]
    public async Task Versions_are_compared_numerically_when_they_parse_and_names_ignore_case()
    {
        // 1.10 is above 1.9 as numbers, though as strings "1.9" would sort higher. The plugin name
        // "m" matches pin "M".
        Assert.Equal(["upgrade M 1.10"], await Reconcile([Pin(null, "M", "1.10")], [], new AdvertisedPlugin("m", "1.9", "h")));
        // Versions differing only in case give no job.
        Assert.Empty(await Reconcile([Pin(null, "M", "1.0-beta")], [], new AdvertisedPlugin("M", "1.0-BETA", "h")));
        // These versions don't parse as numbers, and the pin 1.0-rc still yields an upgrade over
        // 1.0-beta.
        Assert.Equal(["upgrade M 1.0-rc"], await Reconcile([Pin(null, "M", "1.0-rc")], [], new AdvertisedPlugin("M", "1.0-beta", "h")));
        // An installed version above the pin gives no downgrade job.
        Assert.Empty(await Reconcile([Pin(null, "M", "1.0")], [], new AdvertisedPlugin("M", "2.0", "h")));
    }

    [Fact]
    public async Task Without_any_pins_every_advertised_plugin_is_uninstalled()
    {
        Assert.Equal(["uninstall A", "uninstall B"], await Reconcile([], [], new AdvertisedPlugin("A", "1", "h"), new AdvertisedPlugin("B", "1", "h")));
        // With no pins and nothing advertised, no jobs are sent.
        Assert.Empty(await Reconcile([], []));
    }
}
