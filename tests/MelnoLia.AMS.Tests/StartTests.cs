/*
 * Starts the web host in-process and checks that a module added with AddModule serves pages, menu
 * links and an API endpoint, with role checks on protected pages. It also checks that a hanging
 * module's initialization is abandoned at the configured timeout, both in the host and in the
 * background initializer alone. Host builds a WebApplicationFactory over Program with in-memory
 * settings that point every module directory key at one folder and turn hot reload off. It then
 * adds SampleModule and any extra services. The remaining tests cover the menu component, registry
 * rules and endpoint role matching.
 */
using System.Net;
using System.Security.Claims;
using Bunit;
using Bunit.TestDoubles;
using Radzen;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.AMS.Components;
using MelnoLia.AMS.Extensions;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>The host starts with a module registered in DI and serves its pages.</summary>
public class StartTests
{
    public static WebApplicationFactory<Program> Host(string modules, Action<IServiceCollection>? services = null,
        params (string Key, string? Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            // One folder is given under all three directory keys; extra settings are appended
            // after these defaults.
            builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(
                new (string Key, string? Value)[] { ("Modules:Directory", modules), ("AMS:ModulesPath", modules), ("AMS:ModuleDirectory", modules), ("AMS:EnableHotReload", "false") }
                    .Concat(settings).Select(s => KeyValuePair.Create(s.Key, s.Value))));
            builder.ConfigureServices(s => { s.AddModule<SampleModule.SampleModule>(); services?.Invoke(s); });
        });

    [Fact]
    public async Task Host_serves_module_pages_menu_endpoints_and_guards_protected_pages()
    {
        await using var factory = Host(Support.TempDir());
        // Redirects are not followed, so the login redirect itself can be asserted.
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var page = await client.GetStringAsync("/sample");
        Assert.Contains("<h1>Sample page</h1>", page);
        // The page links to sample/admin but not to sample/maintenance, and the API endpoint never
        // appears as a link.
        Assert.Contains("href=\"sample/admin\"", page);
        Assert.DoesNotContain("href=\"sample/maintenance\"", page);
        Assert.DoesNotContain("href=\"api/sample/ping\"", page);
        Assert.Equal("pong", await client.GetStringAsync("/api/sample/ping"));

        var guarded = await client.GetAsync("/sample/admin");
        Assert.Equal(HttpStatusCode.Redirect, guarded.StatusCode);
        // An anonymous request is sent to the login page with the original path escaped into
        // returnUrl.
        Assert.Equal("/auth/login?returnUrl=%2Fsample%2Fadmin", guarded.Headers.Location!.PathAndQuery);

        // The test client keeps cookies, so later requests run as the user who logged in last.
        await client.PostAsync("/auth/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["user"] = "bob", ["roles"] = "Editor" }));
        // A signed-in user without the Admin role sees Access Denied instead of being redirected.
        Assert.Contains("Access Denied", await client.GetStringAsync("/sample/admin"));
        await client.PostAsync("/auth/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["user"] = "ann", ["roles"] = "Admin" }));
        Assert.Contains("<h1>Sample admin</h1>", await client.GetStringAsync("/sample/admin"));
    }

    /// <summary>A module whose initialization ends only when its token is cancelled.</summary>
    private sealed class HangingModule : AppModuleBase
    {
        public override string Name { get; set; } = "Hanging";
        public override Version Version => new(1, 0, 0);
        public override string Icon { get; set; } = "";
        public override List<ModuleEndPoint> EndPoints { get; } = [];
        /// <summary>
        /// Cancellation of the context token is the only way this delay ends, so the test depends
        /// on the initializer cancelling at the timeout.
        /// </summary>
        protected override Task OnInitializeAsync(ModuleContext context) => Task.Delay(Timeout.Infinite, context.CancellationToken);
    }

    [Fact]
    public async Task Module_initialization_gives_up_on_a_module_at_the_configured_timeout()
    {
        // The timeout is one second. The client is created on the thread pool with a 60-second
        // limit, so a startup that hangs fails the test instead of blocking it.
        var factory = Host(Support.TempDir(), s => s.AddModule<HangingModule>(), ("AMS:InitializationTimeout", "00:00:01"));
        var client = await Task.Run(factory.CreateClient).WaitAsync(TimeSpan.FromSeconds(60));
        await using (factory)
        {
            Assert.Equal("pong", await client.GetStringAsync("/api/sample/ping"));
            // The host still serves Sample while Hanging was never registered.
            Assert.False(factory.Services.GetRequiredService<ModuleRegistry>().IsModuleRegistered("Hanging"));
        }

        // The background initializer goes on to the next module too.
        var config = Support.HostConfig(Support.TempDir(), null, ("AMS:InitializationTimeout", "00:00:01"));
        // Builds only the service container, with no web host, so the initializer can be started
        // and awaited directly.
        using var services = new ServiceCollection().AddSingleton(config).AddLogging().AddMelnoLiaAMS(config)
            .AddModule<HangingModule>().AddModule<SampleModule.SampleModule>().BuildServiceProvider();
        // Picks the background service whose type is named ModuleInitializerService.
        var initializer = services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().OfType<Microsoft.Extensions.Hosting.BackgroundService>()
            .Single(s => s.GetType().Name == "ModuleInitializerService");
        await initializer.StartAsync(default);
        await initializer.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(60));
        // Hanging is added before Sample, so Sample's registration shows the initializer moved
        // past the timed-out module.
        Assert.True(services.GetRequiredService<ModuleRegistry>().IsModuleRegistered("Sample"));
    }

    [Fact]
    public void ModuleMenu_shows_admin_groups_only_to_admins()
    {
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        using var ctx = new BunitContext();
        var registry = new ModuleRegistry(Microsoft.Extensions.Logging.Abstractions.NullLogger<ModuleRegistry>.Instance);
        registry.RegisterModule(new SampleModule.SampleModule());
        ctx.Services.AddSingleton(registry);
        // The menu reads modules through a domain-aware registry wrapped around the same registry.
        ctx.Services.AddSingleton<IDomainAwareModuleRegistry>(new DomainAwareModuleRegistry(registry, new DomainContext(), null!, []));
        ctx.Services.AddRadzenComponents();
        // Loose mode lets unplanned JS calls during rendering succeed instead of failing the
        // render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var auth = ctx.AddAuthorization();

        auth.SetAuthorized("bob");
        auth.SetRoles("Editor");
        // With only the Editor role the admin link is missing; switching to Admin shows it.
        Assert.DoesNotContain("sample/admin", ctx.Render<ModuleMenu>().Markup);

        auth.SetRoles("Admin");
        Assert.Contains("sample/admin", ctx.Render<ModuleMenu>().Markup);
    }

    [Fact]
    public void Registry_refuses_duplicates_and_lists_only_enabled_endpoints_and_widgets()
    {
        var registry = new ModuleRegistry(Microsoft.Extensions.Logging.Abstractions.NullLogger<ModuleRegistry>.Instance);
        var sample = new SampleModule.SampleModule();
        // The first widget is disabled before registration, and it is the one with id sample-stat.
        sample.Widgets[0].Enabled = false;
        Assert.True(registry.RegisterModule(sample));
        // A second instance with the same module name is refused.
        Assert.False(registry.RegisterModule(new SampleModule.SampleModule()));
        Assert.All(registry.GetAllEndPoints(), e => Assert.Equal("Sample", e.ModuleName));
        Assert.DoesNotContain(registry.GetAllWidgets(), w => w.Id == "sample-stat");
        // Among the module's endpoints only ping is of type Api.
        Assert.Equal(["/api/sample/ping"], registry.GetEndPointsByType(EndPointType.Api).Select(e => e.Path));

        // SetModuleState returns true only when the state changes, so a repeated false returns
        // false.
        Assert.True(registry.SetModuleState("Sample", false));
        Assert.False(registry.SetModuleState("Sample", false));
        // A disabled module contributes no endpoints and no widgets.
        Assert.Empty(registry.GetAllEndPoints());
        Assert.Empty(registry.GetAllWidgets());
    }

    [Fact]
    public void Endpoint_roles_are_matched_ignoring_case_and_empty_roles_allow_everyone()
    {
        var endpoint = new ModuleEndPoint { Roles = "Admin, Editor" };
        // The roles text is split on commas with spaces ignored and compared without case, so
        // editor matches Editor.
        Assert.True(endpoint.CanAccess(["editor"]));
        Assert.False(endpoint.CanAccess(["Viewer"]));
        // An endpoint with no roles allows even a caller that has none.
        Assert.True(new ModuleEndPoint().CanAccess([]));
    }
}
