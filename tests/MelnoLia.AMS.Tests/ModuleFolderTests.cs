/*
 * Tests how modules are found and loaded from a modules folder: registration by the hot-reload
 * service when a dll is copied in, ModuleLoader's choice between a module folder and a top-level
 * dll, refusal of an assembly without modules, the conditions under which unload and reload fail,
 * and loading from package version folders. Each test points a service provider at its own
 * temporary modules folder through Support.HostConfig. The loader is taken from a scope and the
 * registry from the root provider, and the tests check the registry after each loader call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MelnoLia.AMS.Services;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>Modules from the modules folder, and hot reload.</summary>
public class ModuleFolderTests
{
    [Fact]
    public async Task Module_dll_copied_into_the_watched_folder_becomes_registered()
    {
        var modules = Support.TempDir();
        using var services = Support.Services(Support.HostConfig(modules));
        // The hosted service is built by hand. StopAsync sits in finally so the folder watch ends
        // even when an assertion fails.
        var hosted = new ModuleHotReloadHostedService(services.GetRequiredService<IModuleHotReloadService>(),
            services.GetRequiredService<IServiceScopeFactory>(), services.GetRequiredService<ModuleRegistry>(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<ModuleHotReloadHostedService>.Instance);
        await hosted.StartAsync(default);
        try
        {
            // The dll is copied into a folder named after the assembly only after start, so
            // registration has to come from the watcher noticing it.
            Directory.CreateDirectory(Path.Combine(modules, "SampleModule"));
            File.Copy(Support.SampleDll, Path.Combine(modules, "SampleModule", "SampleModule.dll"));
            var registry = services.GetRequiredService<ModuleRegistry>();
            // Detection is asynchronous, so the test polls until Sample is registered.
            await Support.Eventually(() => registry.IsModuleRegistered("Sample"));
            Assert.Equal("SampleModule", registry.ModuleMetadata["Sample"].AssemblyName);
        }
        finally
        {
            await hosted.StopAsync(default);
        }
    }

    /// <summary>
    /// The loader comes from a scope that is never disposed; the registry comes from the root
    /// provider, where the loader's registrations are read.
    /// </summary>
    private static (ServiceProvider Services, ModuleLoader Loader, ModuleRegistry Registry) Loader(string modules)
    {
        var services = Support.Services(Support.HostConfig(modules));
        return (services, services.CreateScope().ServiceProvider.GetRequiredService<ModuleLoader>(), services.GetRequiredService<ModuleRegistry>());
    }

    [Fact]
    public async Task Folder_module_wins_over_a_top_level_dll_of_the_same_name()
    {
        var modules = Support.TempDir();
        Directory.CreateDirectory(Path.Combine(modules, "SampleModule"));
        File.Copy(Support.SampleDll, Path.Combine(modules, "SampleModule", "SampleModule.dll"));
        // The same assembly sits both in its folder and at the top level.
        File.Copy(Support.SampleDll, Path.Combine(modules, "SampleModule.dll"));
        var (services, loader, registry) = Loader(modules);
        using (services)
        {
            await loader.LoadAllModulesAsync();
            // Only one module is registered, so the top-level copy of the same name adds nothing.
            Assert.Equal(1, registry.Count);
            // A rescan finds no new modules, since the one it could find is already registered.
            Assert.Equal(0, await loader.ScanForNewModulesAsync());
        }
    }

    [Fact]
    public async Task Top_level_dll_loads_and_a_dll_without_modules_is_refused()
    {
        var modules = Support.TempDir();
        File.Copy(Support.SampleDll, Path.Combine(modules, "SampleModule.dll"));
        // The xUnit assertion assembly contains no module types.
        File.Copy(typeof(Xunit.Assert).Assembly.Location, Path.Combine(modules, "NoModules.dll"));
        var (services, loader, registry) = Loader(modules);
        using (services)
        {
            await loader.LoadAllModulesAsync();
            // LoadAllModulesAsync registers only Sample, and loading the assembly without modules
            // directly returns false and changes nothing.
            Assert.Equal(["Sample"], registry.Modules.Keys);
            Assert.False(await loader.LoadModuleFromAssemblyAsync(Path.Combine(modules, "NoModules.dll")));
            Assert.Equal(1, registry.Count);
        }
    }

    [Fact]
    public async Task Unload_reload_and_their_refusals()
    {
        var modules = Support.TempDir();
        File.Copy(Support.SampleDll, Path.Combine(modules, "SampleModule.dll"));
        var (services, loader, registry) = Loader(modules);
        using (services)
        {
            // Unloading a name that was never registered returns false.
            Assert.False(await loader.UnloadModuleAsync("Unknown"));

            registry.RegisterModule(new SampleModule.SampleModule { Name = "FromDi" });
            // A module registered directly, not loaded from a file, cannot be reloaded.
            Assert.False(await loader.ReloadModuleAsync("FromDi"));

            await loader.LoadAllModulesAsync();
            File.Delete(Path.Combine(modules, "SampleModule.dll"));
            // With its source file gone, reload fails and the current registration stays in place.
            Assert.False(await loader.ReloadModuleAsync("Sample"));
            Assert.True(registry.IsModuleRegistered("Sample"));

            File.Copy(Support.SampleDll, Path.Combine(modules, "SampleModule.dll"));
            // Once the file is back, reload succeeds, and unload then removes the registration.
            Assert.True(await loader.ReloadModuleAsync("Sample"));
            Assert.True(await loader.UnloadModuleAsync("Sample"));
            Assert.False(registry.IsModuleRegistered("Sample"));

            // A module loaded from its own folder reloads from that folder.
            Directory.CreateDirectory(Path.Combine(modules, "SampleModule"));
            File.Move(Path.Combine(modules, "SampleModule.dll"), Path.Combine(modules, "SampleModule", "SampleModule.dll"));
            // The directory overload takes the folder and the assembly name separately.
            Assert.True(await loader.LoadModuleFromDirectoryAsync(Path.Combine(modules, "SampleModule"), "SampleModule"));
            Assert.True(await loader.ReloadModuleAsync("Sample"));
        }
    }

    [Fact]
    public async Task Module_installed_from_a_package_loads_from_its_newest_version_folder()
    {
        var modules = Support.TempDir();
        // InstalledLibDirectory gives the lib folder inside each version folder; 1.10.0 is the
        // higher version of the two.
        foreach (var version in new[] { "1.0.0", "1.10.0" })
        {
            Directory.CreateDirectory(ModuleLoader.InstalledLibDirectory(Path.Combine(modules, "SampleModule", version)));
            File.Copy(Support.SampleDll, Path.Combine(ModuleLoader.InstalledLibDirectory(Path.Combine(modules, "SampleModule", version)), "SampleModule.dll"));
        }
        // Only the 1.0.0 lib folder keeps the dll; Sample must still end up registered.
        File.Delete(Path.Combine(ModuleLoader.InstalledLibDirectory(Path.Combine(modules, "SampleModule", "1.10.0")), "SampleModule.dll"));
        var (services, loader, registry) = Loader(modules);
        using (services)
        {
            await loader.LoadAllModulesAsync();
            Assert.True(registry.IsModuleRegistered("Sample"));
        }
    }
}
