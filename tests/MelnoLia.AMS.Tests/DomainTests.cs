/*
 * Tests how requests map to the platform, a tenant or a fallback, and covers setup redirects, the
 * domain service's API operations and configuration fallback, module filtering per domain, and
 * tenant database checks. DomainServer starts a stub API whose data folder holds platform.json and
 * domains.json. Domains builds services in Multi deployment mode against that stub and loads the
 * domain cache and then the platform configuration before any test resolves a host. Resolve runs
 * DomainResolutionMiddleware on a fake request and reads back the DomainContext it leaves in
 * HttpContext.Items. Host-level tests start a full app through StartTests.Host and point it at the
 * same stub.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.AMS.Middleware;
using MelnoLia.AMS.Services;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>
/// Domains, platform setup and the tenant database. One class, because the domain
/// service's cache is shared by the whole process.
/// </summary>
public class DomainTests
{
    /// <summary>
    /// The platform is admin.test with alias ops.test. t1 (shop.test) is the primary active tenant,
    /// and t2 (closed.test) is inactive. With withPlatform false no platform.json is written, which
    /// leaves the platform without a hostname.
    /// </summary>
    private static Task<StubServer> DomainServer(bool withPlatform = true) => StubServer.StartAsync(data =>
    {
        if (withPlatform)
            File.WriteAllText(Path.Combine(data, "platform.json"), """
                { "id": "platform", "displayName": "Platform", "hostname": "admin.test",
                  "hostnameAliasesJson": "[\"ops.test\"]", "enabledModuleIds": ["Sample"] }
                """);
        File.WriteAllText(Path.Combine(data, "domains.json"), """
            [ { "id": "t1", "hostname": "shop.test", "displayName": "Shop", "connectionString": "Data Source=shop.db",
                "enabledModuleIds": ["Sample"], "isPrimary": true, "isActive": true },
              { "id": "t2", "hostname": "closed.test", "displayName": "Closed", "isActive": false } ]
            """);
    });

    /// <summary>
    /// Extra settings are appended after DeploymentMode=Multi. The cache is refreshed before the
    /// platform configuration, and both are loaded before the services are returned.
    /// </summary>
    private static async Task<(ServiceProvider Services, IDomainService Domains)> Domains(StubServer server, params (string, string?)[] settings)
    {
        var services = Support.Services(Support.HostConfig(Support.TempDir(), server.Url,
            new[] { ("MelnoLia:DeploymentMode", (string?)"Multi") }.Concat(settings).ToArray()));
        var domains = services.GetRequiredService<IDomainService>();
        await domains.RefreshCacheAsync();
        await domains.RefreshPlatformConfigurationAsync();
        return (services, domains);
    }

    private static async Task<DomainContext> Resolve(ServiceProvider services, string host)
    {
        // Each call gets its own scope, so each resolution fills a fresh scoped DomainContext.
        var scope = services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Host = new HostString(host);
        // The next delegate does nothing, so only the middleware's own work runs; its result is
        // read from Items under "DomainContext".
        await new DomainResolutionMiddleware(_ => Task.CompletedTask, NullLogger<DomainResolutionMiddleware>.Instance,
            services.GetRequiredService<IConfiguration>()).InvokeAsync(context);
        return (DomainContext)context.Items["DomainContext"]!;
    }

    [Fact]
    public async Task Requests_resolve_to_platform_tenant_or_fallback()
    {
        await using var server = await DomainServer();
        // With FallbackBehavior PlatformAdmin, a host that matches no domain is treated as
        // platform administration.
        var (services, _) = await Domains(server, ("MelnoLia:Domains:FallbackBehavior", "PlatformAdmin"));
        using var _s = services;
        services.GetRequiredService<ModuleRegistry>().RegisterModule(new SampleModule.SampleModule());

        // ops.test is an alias of the platform hostname, so it resolves to the platform and
        // carries its enabled modules.
        var platform = await Resolve(services, "ops.test");
        Assert.True(platform.IsPlatformAdminMode);
        Assert.Equal(["Sample"], platform.EnabledModuleIds);

        // shop.test resolves to t1 and brings that domain's connection string from domains.json.
        var tenant = await Resolve(services, "shop.test");
        Assert.True(tenant.IsTenantMode);
        Assert.Equal("Data Source=shop.db", tenant.ConnectionString);

        Assert.True((await Resolve(services, "unknown.test")).IsPlatformAdminMode);

        // Platform administration sees the modules of the platform configuration.
        Assert.Equal("Sample", Assert.Single(new DomainAwareModuleRegistry(services.GetRequiredService<ModuleRegistry>(), platform,
            services.GetRequiredService<IDomainService>(), []).GetEnabledModules()).Name);
    }

    /// <summary>
    /// RedirectToPrimary answers 302 to the primary domain (shop.test) and keeps the path and
    /// query. UseDefault serves the primary's site, and HoldingPage and ShowError each render their
    /// own page.
    /// </summary>
    [Theory]
    [InlineData("RedirectToPrimary", 302, "")]
    [InlineData("UseDefault", 200, "<h1>Sample page</h1>")]
    [InlineData("HoldingPage", 200, "<h1>Coming soon</h1>")]
    [InlineData("ShowError", 200, "<h1>Unknown domain</h1>")]
    public async Task Unknown_hosts_follow_the_configured_fallback(string behavior, int status, string body)
    {
        await using var server = await DomainServer();
        var (services, _) = await Domains(server);
        using var _s = services;
        // The app loads its domains from the same stub, through the shared-auth API base URL.
        await using var host = StartTests.Host(Support.TempDir(), null, ("MelnoLia:DeploymentMode", "Multi"),
            ("MelnoLia:SharedAuth:ApiBaseUrl", server.Url), ("MelnoLia:Domains:FallbackBehavior", behavior));
        // unknown.test matches no domain. Automatic redirects are off so that the 302 itself can
        // be checked.
        var client = host.CreateClient(new() { BaseAddress = new Uri("http://unknown.test"), AllowAutoRedirect = false });

        var response = await client.GetAsync("/sample?x=1");
        var text = await response.Content.ReadAsStringAsync();

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(status == 302 ? "http://shop.test/sample?x=1" : null, response.Headers.Location?.ToString());
        Assert.Contains(body, text);
        // Only the default domain's site shows the module's page and menu; a redirect has no body.
        Assert.Equal(behavior == "UseDefault", text.Contains("Sample page"));
        Assert.Equal(status == 302, text == "");
    }

    [Fact]
    public async Task Opening_a_circuit_copies_the_request_domain_and_leaves_shared_module_states_alone()
    {
        await using var server = await DomainServer();
        var (services, _) = await Domains(server);
        using var _s = services;
        await using var host = StartTests.Host(Support.TempDir(), null, ("MelnoLia:DeploymentMode", "Multi"), ("MelnoLia:SharedAuth:ApiBaseUrl", server.Url));
        var registry = host.Services.GetRequiredService<ModuleRegistry>();
        // "Other" is not in t1's module list; the last assertion checks it is still enabled
        // globally after the circuit opens.
        registry.RegisterModule(new SampleModule.SampleModule { Name = "Other" });
        // This scope plays the circuit's services, with the request's HttpContext, carrying t1's
        // DomainContext, set on the accessor as it would be during the initial request.
        var circuitServices = host.Services.CreateScope().ServiceProvider;
        var request = new DefaultHttpContext { RequestServices = circuitServices };
        request.Items["DomainContext"] = await Resolve(services, "shop.test");
        circuitServices.GetRequiredService<IHttpContextAccessor>().HttpContext = request;
        // A Circuit has no public constructor; its Id is all the handlers read.
        var circuit = (Circuit)RuntimeHelpers.GetUninitializedObject(typeof(Circuit));
        // Fills the private host field with a CircuitHost built without a constructor, so the
        // circuit has a non-null host object behind it.
        typeof(Circuit).GetField("_circuitHost", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(circuit,
            RuntimeHelpers.GetUninitializedObject(typeof(Circuit).Assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitHost")!));

        // Calls the open callback on every registered circuit handler, in the order the container
        // returns them.
        foreach (var handler in circuitServices.GetServices<CircuitHandler>())
            await handler.OnCircuitOpenedAsync(circuit, default);

        // The circuit scope's own DomainContext now carries the request's domain id, t1.
        Assert.Equal("t1", circuitServices.GetRequiredService<DomainContext>().DomainId);
        Assert.True(registry.GetModule("Other")!.Enabled);
    }

    [Fact]
    public async Task Without_a_platform_hostname_every_page_goes_to_setup()
    {
        // Without platform.json there is no platform hostname, so even the known tenant host
        // resolves to setup.
        await using var server = await DomainServer(withPlatform: false);
        var (services, _) = await Domains(server);
        using var _s = services;
        var setup = await Resolve(services, "shop.test");
        Assert.True(setup.ShowPlatformSetup);

        // An ordinary page is redirected to /admin/setup. The setup page, the Blazor hub path and
        // a static file pass through with no Location.
        foreach (var (path, redirected) in new[] { ("/orders", true), ("/admin/setup", false), ("/_blazor", false), ("/site.css", false) })
        {
            // The middleware reads the DomainContext from RequestServices, so a provider holding
            // only that context is enough.
            var context = new DefaultHttpContext { RequestServices = new ServiceCollection().AddSingleton(setup).BuildServiceProvider() };
            context.Request.Path = path;
            await new PlatformSetupMiddleware(_ => Task.CompletedTask).InvokeAsync(context);
            Assert.Equal(redirected ? "/admin/setup" : "", context.Response.Headers.Location.ToString());
        }
    }

    [Fact]
    public async Task Domain_service_manages_domains_through_the_api()
    {
        await using var server = await DomainServer();
        // A cache duration of 0 makes each read load again from the API, which is how the deletion
        // made directly on the stub becomes visible below.
        var (services, domains) = await Domains(server, ("MelnoLia:Domains:CacheDurationMinutes", "0"));
        using var _s = services;

        // closed.test exists but is inactive, so it resolves to nothing.
        Assert.Null(await domains.ResolveDomainAsync("closed.test"));
        Assert.Equal("t1", (await domains.ResolveDomainAsync("www.shop.test"))!.Id);

        var blog = (await domains.CreateDomainAsync(new CreateDomainRequest { Hostname = "blog.test", EnabledModuleIds = ["Blog"] }))!;
        Assert.Equal("blog.test", (await domains.GetDomainByIdAsync(blog.Id))!.Hostname);
        await domains.SetDomainModulesAsync(blog.Id, ["Blog", "Sample"]);
        // IsModuleEnabledForDomain is synchronous; it sees the list that SetDomainModulesAsync has
        // just set: Sample yes, Shop no.
        Assert.True(domains.IsModuleEnabledForDomain(blog.Id, "Sample"));
        Assert.False(domains.IsModuleEnabledForDomain(blog.Id, "Shop"));
        // Deactivating returns true, and from then on the hostname no longer resolves.
        Assert.True(await domains.SetDomainActiveAsync(blog.Id, false));
        Assert.Null(await domains.ResolveDomainAsync("blog.test"));
        await domains.SetPrimaryDomainAsync(blog.Id);
        Assert.Equal(blog.Id, (await domains.GetDefaultDomainAsync())!.Id);
        await domains.DeleteDomainAsync(blog.Id);
        Assert.DoesNotContain(await domains.GetAllDomainsAsync(), d => d.Id == blog.Id);
        // A domain deleted through another instance leaves the cache at its next load.
        await new HttpClient().DeleteAsync($"{server.Url}/api/domains/t2");
        Assert.DoesNotContain(await domains.GetAllDomainsAsync(), d => d.Id == "t2");
        // An unknown id returns false, not an exception.
        Assert.False(await domains.SetDomainActiveAsync("nope", true));

        var file = Path.Combine(Support.TempDir(), "probe.db");
        // SQLite succeeds against a new file in a temp folder. The PostgreSQL attempt against host
        // "x" reports Success false instead of throwing.
        Assert.True((await domains.TestDatabaseConnectionAsync($"Data Source={file}", "SQLite")).Success);
        Assert.False((await domains.TestDatabaseConnectionAsync("Host=x", "PostgreSQL")).Success);
        // The platform's module list comes from platform.json.
        Assert.Equal(["Sample"], domains.GetPlatformEnabledModules());
    }

    [Fact]
    public async Task Domains_fall_back_to_configuration_when_the_api_is_unreachable()
    {
        // Nothing answers the API on this loopback port, so domains come from the Configured
        // section, and the default connection string comes from Domains:Default.
        using var services = Support.Services(Support.HostConfig(Support.TempDir(), "http://127.0.0.1:9",
            ("MelnoLia:Domains:Configured:0:Hostname", "local.test"),
            ("MelnoLia:Domains:Configured:0:Modules:0", "Sample"),
            ("MelnoLia:Domains:Default:ConnectionString", "Data Source=fallback.db"),
            ("MelnoLia:Domains:CacheDurationMinutes", "0")));
        var domains = services.GetRequiredService<IDomainService>();
        await domains.RefreshCacheAsync();

        // The configured Modules list becomes the domain's EnabledModuleIds.
        Assert.Equal(["Sample"], (await domains.ResolveDomainAsync("local.test"))!.EnabledModuleIds);
        // Each load of the configuration keeps one entry a domain.
        Assert.Equal((await domains.GetAllDomainsAsync()).Count(), (await domains.GetAllDomainsAsync()).Count());
        // The default domain takes the connection string given under Domains:Default.
        Assert.Equal("Data Source=fallback.db", (await domains.GetDefaultDomainAsync())!.ConnectionString);
    }

    [Fact]
    public async Task Domain_registry_filters_modules_by_mode()
    {
        await using var server = await DomainServer();
        var (services, domains) = await Domains(server);
        using var _s = services;
        var registry = services.GetRequiredService<ModuleRegistry>();
        registry.RegisterModule(new SampleModule.SampleModule());
        registry.RegisterModule(new SampleModule.SampleModule { Name = "Settings" });
        registry.RegisterModule(new SampleModule.SampleModule { Name = "Other" });
        IEnumerable<string> Visible(DomainContext context) =>
            new DomainAwareModuleRegistry(registry, context, domains, []).GetEnabledModules().Select(m => m.Name).Order();

        // A default, non-multi-domain context applies no filter, so every registered module is
        // listed.
        Assert.Equal(["Other", "Sample", "Settings"], Visible(new DomainContext()));
        var tenant = await Resolve(services, "shop.test");
        // t1 enables only Sample, yet Settings is listed as well, so Settings is not filtered out
        // for the tenant.
        Assert.Equal(["Sample", "Settings"], Visible(tenant));
        // Name lookups follow the list the listing uses: the context's own, when it has one.
        var narrowed = await Resolve(services, "shop.test");
        // Replacing the resolved context's list changes what name lookups answer; the domain's
        // stored list no longer decides.
        narrowed.EnabledModuleIds = ["Other"];
        Assert.True(new DomainAwareModuleRegistry(registry, narrowed, domains, []).IsModuleEnabled("Other"));
        Assert.False(new DomainAwareModuleRegistry(registry, narrowed, domains, []).IsModuleEnabled("Sample"));
        // A platform-admin context built by hand, not by resolution, lists no modules here, even
        // with Sample in its own list.
        Assert.Empty(Visible(new DomainContext { IsMultiDomainMode = true, IsPlatformAdminMode = true, EnabledModuleIds = ["Sample"] }));

        // A host that synchronizes after loading its configuration brings the global module
        // states in line with the domain.
        await new ModuleStateSynchronizationService(registry, domains, tenant, NullLogger<ModuleStateSynchronizationService>.Instance)
            .SynchronizeModuleStatesAsync();
        // After synchronizing with t1, Other is switched off in the global registry because t1
        // does not list it, while Sample stays on.
        Assert.False(registry.GetModule("Other")!.Enabled);
        Assert.True(registry.GetModule("Sample")!.Enabled);
    }

    [Fact]
    public async Task Unusable_tenant_database_is_reported_in_the_domain_context()
    {
        // The tenant DbContext takes its connection string from the scope's DomainContext when it
        // is resolved.
        using var services = Support.Services(Support.Config(), s => s.AddDbContext<Data.TenantDbContext>((sp, o) =>
            Microsoft.EntityFrameworkCore.SqliteDbContextOptionsBuilderExtensions.UseSqlite(o, sp.GetRequiredService<DomainContext>().ConnectionString)));
        var scope = services.CreateScope().ServiceProvider;
        var domain = scope.GetRequiredService<DomainContext>();
        // An ordinary file used as a folder name makes the tenant.db path beneath it impossible to
        // create.
        var blocker = Path.Combine(Support.TempDir(), "file");
        File.WriteAllText(blocker, "");
        domain.DefaultConnectionString = $"Data Source={blocker}/tenant.db";
        await new TenantDatabaseMiddleware(_ => Task.CompletedTask, NullLogger<TenantDatabaseMiddleware>.Instance)
            .InvokeAsync(new DefaultHttpContext { RequestServices = scope });
        // The middleware records the failure on the context and lets the request continue: the
        // database counts as configured but not accessible, with a message.
        Assert.True(domain.DatabaseStatus.IsConfigured);
        Assert.False(domain.DatabaseStatus.IsAccessible);
        Assert.NotNull(domain.DatabaseStatus.ErrorMessage);

        // The failure is not kept: once the folder can be made, the next request creates the database.
        File.Delete(blocker);
        // A new scope brings a new DomainContext, so nothing of the first status carries over.
        var retry = services.CreateScope().ServiceProvider;
        retry.GetRequiredService<DomainContext>().DefaultConnectionString = domain.DefaultConnectionString;
        await new TenantDatabaseMiddleware(_ => Task.CompletedTask, NullLogger<TenantDatabaseMiddleware>.Instance)
            .InvokeAsync(new DefaultHttpContext { RequestServices = retry });
        Assert.True(retry.GetRequiredService<DomainContext>().DatabaseStatus.IsAccessible);
    }

    [Fact]
    public async Task Tenant_database_is_created_with_its_users_table_on_the_first_request()
    {
        // The "db" folder does not exist yet, so the first request has to create both the folder
        // and the database.
        var file = Path.Combine(Support.TempDir(), "db", "tenant.db");
        await using var factory = StartTests.Host(Support.TempDir(), null, ("MelnoLia:Database:ConnectionString", $"Data Source={file}"));
        Assert.Contains("Sample page", await factory.CreateClient().GetStringAsync("/sample"));

        using var connection = new SqliteConnection($"Data Source={file}");
        connection.Open();
        using var command = connection.CreateCommand();
        // Counts the tables named Users in the SQLite catalogue; exactly one must exist.
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'Users'";
        Assert.Equal(1L, command.ExecuteScalar());
    }
}
