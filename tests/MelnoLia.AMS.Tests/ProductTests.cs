/*
 * Tests product installation and the deployment configuration against a repository server started
 * for each test, using services built from host configuration. The Repository helper seeds one
 * SampleModule package and a starter product at 1.0.0. Later steps add more product files or
 * packages to the running server, so update, switch and check calls pick them up. ProductInstaller
 * is resolved from new scopes, while ModuleRegistry is checked on the root provider. Product state
 * that is still visible from a second scope must therefore outlive the installer instance.
 * Deployment tests drive DeploymentConfigurationService only through AMS:Deployment keys.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.AMS.Services;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>Products and the deployment configuration.</summary>
public class ProductTests
{
    /// <summary>
    /// Builds the shared fixture. The starter-1 file makes SampleModule required with a &gt;=1.0.0
    /// constraint and a Greeting setting that the install test later reads back from disk. Tests
    /// then write more files under products/ for the same id to offer newer versions.
    /// </summary>
    private static async Task<StubServer> Repository()
    {
        var server = await StubServer.StartAsync();
        server.AddPackage("SampleModule", "1.0.0");
        server.Write("products/starter-1.json", """
            { "id": "starter", "version": "1.0.0", "theme": "dark",
              "modules": [ { "moduleId": "SampleModule", "versionConstraint": ">=1.0.0", "order": 1, "required": true, "configuration": { "Greeting": "Hello" } } ] }
            """);
        // Returned without disposal; each caller owns the server and disposes it with await using.
        return server;
    }

    [Fact]
    public async Task Product_installs_its_modules_keeps_its_state_and_uninstalls()
    {
        await using var server = await Repository();
        var modules = Support.TempDir();
        using var services = Support.Services(Support.HostConfig(modules, server.Url));
        // The installer comes from its own scope, but the registry asserted below comes from the
        // root provider, so registration must reach that shared registry.
        var installer = services.CreateScope().ServiceProvider.GetRequiredService<ProductInstaller>();

        var result = await installer.InstallProductAsync("starter");

        Assert.True(result.Success, result.ErrorMessage);
        // A product install asks for a restart even though the module is already registered, as
        // the next checks show.
        Assert.True(result.RequiresRestart);
        Assert.Equal(["SampleModule"], result.InstalledModules);
        Assert.True(services.GetRequiredService<ModuleRegistry>().IsModuleRegistered("Sample"));
        // The product's per-module configuration object is written to config/<moduleId>.json under
        // the modules directory. The file is named by package id (SampleModule), not by module
        // name (Sample).
        Assert.Equal("Hello", JsonDocument.Parse(File.ReadAllText(Path.Combine(modules, "config", "SampleModule.json"))).RootElement.GetProperty("Greeting").GetString());
        // A second scope gives a new installer instance, so the current product must come from
        // state kept outside the first one.
        var reopened = services.CreateScope().ServiceProvider.GetRequiredService<ProductInstaller>();
        Assert.Equal("1.0.0", reopened.GetCurrentProduct()!.Version);

        // With only starter-1 on the server, the installed 1.0.0 is already the latest.
        Assert.False((await reopened.CheckForProductUpdateAsync())!.UpdateAvailable);
        // Version 2.0.0 adds an optional Extra module; its package is published next so the update
        // can actually install it.
        server.Write("products/starter-2.json", """
            { "id": "starter", "version": "2.0.0", "modules": [ { "moduleId": "SampleModule", "order": 1 }, { "moduleId": "Extra", "order": 2, "required": false } ] }
            """);
        server.AddPackage("Extra", "1.0.0");
        var update = (await reopened.CheckForProductUpdateAsync())!;
        Assert.True(update.UpdateAvailable);
        // NewModules holds only modules absent from the installed product, so here it is Extra and
        // not SampleModule.
        Assert.Equal(["Extra"], update.NewModules);
        Assert.True((await reopened.UpdateProductAsync()).Success);
        Assert.Equal("2.0.0", reopened.GetCurrentProduct()!.Version);

        server.Write("products/other.json", """{ "id": "other", "version": "v3.0.0-beta", "modules": [ { "moduleId": "Extra" } ] }""");
        // Switching to another product id replaces the current product, even with a version
        // written as v3.0.0-beta.
        Assert.True((await reopened.SwitchProductAsync("other")).Success);
        Assert.Equal("other", reopened.GetCurrentProduct()!.ProductId);
        server.Write("products/other-2.json", """{ "id": "other", "version": "v3.1.0+build5", "modules": [ { "moduleId": "Extra" } ] }""");
        // v3.1.0+build5 counts as newer than the installed v3.0.0-beta, so the comparison copes
        // with the v prefix, the pre-release tag and the build metadata.
        Assert.True((await reopened.CheckForProductUpdateAsync())!.UpdateAvailable);

        Assert.True((await reopened.UninstallProductAsync()).Success);
        // Uninstalling deletes product.json from the modules directory, which the install had left
        // there.
        Assert.False(File.Exists(Path.Combine(modules, "product.json")));
    }

    [Fact]
    public async Task Product_whose_required_modules_the_repository_cannot_serve_is_refused()
    {
        await using var server = await Repository();
        // SampleModule exists only at 1.0.0, so >=5.0.0 cannot be met, and Missing is not on the
        // server at all. Neither entry sets required, yet both count as required failures.
        server.Write("products/broken.json", """
            { "id": "broken", "version": "1.0.0", "modules": [ { "moduleId": "SampleModule", "versionConstraint": ">=5.0.0" }, { "moduleId": "Missing" } ] }
            """);
        using var services = Support.Services(Support.HostConfig(Support.TempDir(), server.Url));
        var installer = services.CreateScope().ServiceProvider.GetRequiredService<ProductInstaller>();

        var result = await installer.InstallProductAsync("broken");

        Assert.False(result.Success);
        // Both problems appear in one message, so validation collects every failure instead of
        // stopping at the first.
        Assert.Contains("No version of module 'SampleModule' meets '>=5.0.0'", result.ErrorMessage);
        Assert.Contains("Module 'Missing' is not in the repository", result.ErrorMessage);
        // A refused product leaves no current product behind.
        Assert.Null(installer.GetCurrentProduct());
        Assert.False((await installer.InstallProductAsync("unknown")).Success);

        server.Write("products/partial.json", """
            { "id": "partial", "version": "1.0.0", "modules": [ { "moduleId": "SampleModule" }, { "moduleId": "Missing", "required": false } ] }
            """);
        // A missing module marked required false does not stop the product. It is reported in
        // FailedModules while the other module installs.
        var partial = await installer.InstallProductAsync("partial");
        Assert.True(partial.Success, partial.ErrorMessage);
        Assert.Equal(["SampleModule"], partial.InstalledModules);
        Assert.Equal(["Missing"], partial.FailedModules);
    }

    [Fact]
    public async Task Deployment_preloads_modules_once_and_applies_their_enabled_state()
    {
        await using var server = await Repository();
        // Publishes a package whose id equals the module name Sample, beside the SampleModule
        // package from the fixture.
        server.AddPackage("Sample", "1.0.0");
        var modules = Support.TempDir();
        // Three preloads: Sample installs but starts disabled, Missing is required but absent from
        // the server, and Optional is absent and not required.
        using var services = Support.Services(Support.HostConfig(modules, server.Url,
            ("AMS:Deployment:Name", "Kiosk"),
            ("AMS:Deployment:PreloadModules:0:ModuleId", "Sample"),
            ("AMS:Deployment:PreloadModules:0:EnabledByDefault", "false"),
            ("AMS:Deployment:PreloadModules:1:ModuleId", "Missing"),
            ("AMS:Deployment:PreloadModules:1:Required", "true"),
            ("AMS:Deployment:PreloadModules:2:ModuleId", "Optional")));
        var deployment = services.GetRequiredService<DeploymentConfigurationService>();

        var first = await deployment.InitializeDeploymentAsync();

        Assert.Equal(["Sample"], first.InstalledModules);
        // Only the required Missing produces an error and makes IsSuccess false. Optional yields
        // just a warning, and Sample still installs.
        Assert.False(first.IsSuccess);
        Assert.Single(first.Errors);
        Assert.Single(first.Warnings);
        // EnabledByDefault false leaves the module registered but switched off.
        Assert.False(services.GetRequiredService<ModuleRegistry>().GetModule("Sample")!.Enabled);
        // A second run reports Sample under AlreadyInstalledModules instead of installing it
        // again.
        Assert.Equal(["Sample"], (await deployment.InitializeDeploymentAsync()).AlreadyInstalledModules);
    }

    [Fact]
    public void Deployment_restrictions_and_capabilities_decide_operations()
    {
        // No repository URL is set here; only configuration is read.
        using var services = Support.Services(Support.Config(
            ("AMS:Deployment:PreloadModules:0:ModuleId", "Core"),
            ("AMS:Deployment:PreloadModules:0:Locked", "true"),
            ("AMS:Deployment:Restrictions:AllowedModules:0", "Core"),
            ("AMS:Deployment:Restrictions:AllowedModules:1", "Blog"),
            ("AMS:Deployment:Restrictions:AllowedModules:2", "Shop"),
            ("AMS:Deployment:Restrictions:BlockedModules:0", "Shop"),
            ("AMS:Deployment:Restrictions:AllowUninstall", "false"),
            ("AMS:Deployment:Capabilities:EnableAutoUpdate", "true")));
        var deployment = services.GetRequiredService<DeploymentConfigurationService>();

        // A Locked preload module cannot be toggled.
        Assert.False(deployment.IsOperationAllowed(ModuleOperation.Toggle, "Core"));
        Assert.True(deployment.IsOperationAllowed(ModuleOperation.Install, "Blog"));
        // AllowUninstall false blocks uninstall even for a module on the allow list.
        Assert.False(deployment.IsOperationAllowed(ModuleOperation.Uninstall, "Blog"));
        // Wiki is not on the allow list, so it cannot be installed.
        Assert.False(deployment.IsOperationAllowed(ModuleOperation.Install, "Wiki"));
        // Shop is both allowed and blocked; the block wins.
        Assert.False(deployment.IsOperationAllowed(ModuleOperation.Install, "Shop"));
        // EnableAutoUpdate is queried as AutoUpdate. moduleRepository is reported enabled with no
        // setting at all. CustomRepositories is off, and an unknown name returns false.
        Assert.True(deployment.IsCapabilityEnabled("AutoUpdate"));
        Assert.True(deployment.IsCapabilityEnabled("moduleRepository"));
        Assert.False(deployment.IsCapabilityEnabled("CustomRepositories"));
        Assert.False(deployment.IsCapabilityEnabled("Teleport"));
    }
}
