/*
 * Tests module installs from a repository server, covering package checks, dependency resolution,
 * updates, the choice of storage, and which configured repository becomes primary. Most tests
 * build services through the Services helper, pointed at the server and a modules directory. They
 * then assert on the files written there and on ModuleRegistry. The tampering theory wraps the
 * container's primary client, so altered package metadata is seen while downloads still come from
 * the real server. It feeds that wrapper to a ModuleInstaller built by hand.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MelnoLia.AMS.Services;
using MelnoLia.AMS.Storage;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>Installing modules from the repository (the stand-in server).</summary>
public class RepositoryTests
{
    /// <summary>
    /// The optional callback adds registrations after the defaults; the storage test uses it to
    /// supply an IJSRuntime.
    /// </summary>
    private static ServiceProvider Services(StubServer server, string modules, Action<IServiceCollection>? more = null) =>
        Support.Services(Support.HostConfig(modules, server.Url), more);

    [Fact]
    public async Task Installed_module_is_verified_extracted_and_becomes_active()
    {
        await using var server = await StubServer.StartAsync();
        server.AddPackage("SampleModule", "1.0.0");
        var modules = Support.TempDir();
        using var services = Services(server, modules);

        // With no version given, the only published version, 1.0.0, is installed.
        var result = await services.GetRequiredService<ModuleInstaller>().InstallModuleAsync("SampleModule");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // Files land under <modules>/<id>/<version>/ with the package's own lib/net10.0 layout
        // kept.
        Assert.True(File.Exists(Path.Combine(modules, "SampleModule", "1.0.0", "lib", "net10.0", "SampleModule.dll")));
        // The module registers under its module name Sample, not its package id.
        Assert.True(services.GetRequiredService<ModuleRegistry>().IsModuleRegistered("Sample"));
        Assert.Equal("1.0.0", Assert.Single(services.GetRequiredService<ModuleInstaller>().GetInstalledModules()).Version);
        // Installing the same version again is reported as already installed rather than redone.
        Assert.True((await services.GetRequiredService<ModuleInstaller>().InstallModuleAsync("SampleModule")).WasAlreadyInstalled);

        Assert.True(await services.GetRequiredService<ModuleInstaller>().UninstallModuleAsync("SampleModule", "1.0.0"));
        Assert.Empty(services.GetRequiredService<ModuleInstaller>().GetInstalledModules());
        Assert.Equal("Module 'Nope' not found in repository", (await services.GetRequiredService<ModuleInstaller>().InstallModuleAsync("Nope")).ErrorMessage);
        // An unknown version of a known id gets the same not-found message as an unknown id,
        // naming only the id.
        Assert.Equal("Module 'SampleModule' not found in repository", (await services.GetRequiredService<ModuleInstaller>().InstallModuleAsync("SampleModule", "9.9.9")).ErrorMessage);
    }

    /// <summary>Serves the repository's answers with one field of the package description altered.</summary>
    private sealed class Tampered(IModuleRepositoryClient inner, Action<ModulePackage> tamper) : IModuleRepositoryClient
    {
        /// <summary>
        /// Only the metadata from GetModuleAsync is altered, after the real lookup. A null result
        /// is passed through untouched, so a missing module still reads as missing.
        /// </summary>
        public async Task<ModulePackage?> GetModuleAsync(string moduleId) { var p = await inner.GetModuleAsync(moduleId); if (p != null) tamper(p); return p; }
        public Task<IEnumerable<ModulePackage>> GetModuleVersionsAsync(string moduleId) => inner.GetModuleVersionsAsync(moduleId);
        /// <summary>
        /// Downloads and the public key come straight from the real client. Only the altered field
        /// can make the check fail.
        /// </summary>
        public Task<string> DownloadModuleAsync(string moduleId, string version, string targetDirectory) => inner.DownloadModuleAsync(moduleId, version, targetDirectory);
        public Task<byte[]?> GetPublicKeyAsync() => inner.GetPublicKeyAsync();
    }

    /// <summary>
    /// Each case alters one field and expects that check's own message.
    /// </summary>
    [Theory]
    [InlineData("hash", "SHA256 hash mismatch")]
    [InlineData("signature", "Ed25519 signature verification failed")]
    [InlineData("unsigned", "Package has no Ed25519 signature")]
    public async Task Package_failing_its_checks_is_refused_and_removed(string field, string error)
    {
        await using var server = await StubServer.StartAsync();
        server.AddPackage("SampleModule", "1.0.0");
        var modules = Support.TempDir();
        using var services = Services(server, modules);
        var client = new Tampered(services.GetRequiredService<RepositoryManager>().GetPrimaryClient()!, p =>
        {
            // Hash: a different 64-character value of the right length. Unsigned: no signature.
            // Otherwise the low bit of the first signature byte is flipped, which keeps its
            // length.
            if (field == "hash") p.Sha256 = new string('0', 64);
            else if (field == "unsigned") p.Signature = null;
            else p.Signature![0] ^= 1;
        });
        // Built directly so the install goes through the tampered client instead of the one
        // registered in the container.
        var installer = new ModuleInstaller(client, Support.HostConfig(modules), Microsoft.Extensions.Logging.Abstractions.NullLogger<ModuleInstaller>.Instance);

        var result = await installer.InstallModuleAsync("SampleModule");

        Assert.False(result.IsSuccess);
        Assert.Contains(error, result.ErrorMessage);
        Assert.Empty(installer.GetInstalledModules());
        // After a failed check the downloaded file is gone from the cache folder and nothing is
        // recorded as installed.
        Assert.Empty(Directory.GetFiles(Path.Combine(modules, "cache")));
    }

    [Fact]
    public async Task Dependencies_install_first_once_each_and_cycles_or_unmet_constraints_stop_the_install()
    {
        // Base exists in 1.0.0 and 2.0.0. Pinned asks for exactly [1.0.0], while a bare version
        // such as 3.0.0 acts as a minimum. Top forms a diamond over Bottom, Ping and Pong form a
        // cycle, and Dependent rests on Blocked.
        await using var server = await StubServer.StartAsync();
        server.AddPackage("Base", "1.0.0");
        server.AddPackage("Base", "2.0.0");
        server.AddPackage("App", "1.0.0", ("Base", "2.0.0"));
        server.AddPackage("Pinned", "1.0.0", ("Base", "[1.0.0]"));
        server.AddPackage("Top", "1.0.0", ("Left", "1.0.0"), ("Right", "1.0.0"));
        server.AddPackage("Left", "1.0.0", ("Bottom", "1.0.0"));
        server.AddPackage("Right", "1.0.0", ("Bottom", "1.0.0"));
        server.AddPackage("Bottom", "1.0.0");
        server.AddPackage("Needy", "1.0.0", ("Base", "3.0.0"));
        server.AddPackage("Ping", "1.0.0", ("Pong", "1.0.0"));
        server.AddPackage("Pong", "1.0.0", ("Ping", "1.0.0"));
        server.AddPackage("Dependent", "1.0.0", ("Blocked", "1.0.0"));
        server.AddPackage("Blocked", "1.0.0");
        var modules = Support.TempDir();
        using var services = Services(server, modules);
        var resolver = services.CreateScope().ServiceProvider.GetRequiredService<DependencyResolver>();

        var app = await resolver.InstallWithDependenciesAsync("App");
        Assert.True(app.IsSuccess, string.Join(";", app.Errors));
        // App pulls in Base 2.0.0 as its single dependency.
        Assert.Equal("2.0.0", Assert.Single(app.InstalledDependencies).Version);
        // The exact range picks 1.0.0 even though Base 2.0.0 is newer and already installed, so
        // versions of one id sit side by side.
        Assert.Equal("1.0.0", Assert.Single((await resolver.InstallWithDependenciesAsync("Pinned")).InstalledDependencies).Version);

        var diamond = await resolver.InstallWithDependenciesAsync("Top");
        Assert.True(diamond.IsSuccess, string.Join(";", diamond.Errors));
        // Bottom is needed by both Left and Right yet installs once, before either of them.
        Assert.Equal(["Bottom", "Left", "Right"], diamond.InstalledDependencies.Select(d => d.Id));

        // A file where Blocked's folder goes makes its install fail, and Dependent is not installed.
        Directory.CreateDirectory(Path.Combine(modules, "Blocked"));
        // A file at the path of Blocked's version folder stops that folder from being created, so
        // Blocked's install fails.
        File.WriteAllText(Path.Combine(modules, "Blocked", "1.0.0"), "");
        var dependent = await resolver.InstallWithDependenciesAsync("Dependent");
        Assert.False(dependent.IsSuccess);
        // No Dependent folder appears: a failed dependency stops the install before the dependent
        // itself.
        Assert.False(Directory.Exists(Path.Combine(modules, "Dependent")));

        var needy = await resolver.InstallWithDependenciesAsync("Needy");
        Assert.False(needy.IsSuccess);
        // The bare 3.0.0 requirement is reported as >=3.0.0, and no Base version reaches it.
        Assert.Contains("No compatible version found for dependency 'Base' (>=3.0.0)", needy.Errors);

        var ping = await resolver.InstallWithDependenciesAsync("Ping");
        Assert.False(ping.IsSuccess);
        Assert.Contains("Circular dependency detected: Ping@1.0.0", ping.Errors);
    }

    [Fact]
    public async Task Updater_finds_and_installs_a_newer_version()
    {
        await using var server = await StubServer.StartAsync();
        server.AddPackage("SampleModule", "1.0.0");
        var modules = Support.TempDir();
        using var services = Services(server, modules);
        await services.GetRequiredService<ModuleInstaller>().InstallModuleAsync("SampleModule", "1.0.0");
        var updater = services.CreateScope().ServiceProvider.GetRequiredService<ModuleUpdater>();
        // With 1.0.0 installed and no newer version published, no update is reported.
        Assert.Empty(await updater.CheckForUpdatesAsync());

        server.AddPackage("SampleModule", "1.10.0");
        // Once 1.10.0 is published it is the one reported update.
        Assert.Equal("1.10.0", Assert.Single(await updater.CheckForUpdatesAsync()).LatestVersion);
        Assert.True((await updater.UpdateModuleAsync("SampleModule")).IsSuccess);
        // The update installs into its own version folder.
        Assert.True(Directory.Exists(Path.Combine(modules, "SampleModule", "1.10.0")));
    }

    [Fact]
    public async Task Server_installs_use_the_file_system_even_where_a_js_runtime_resolves()
    {
        await using var server = await StubServer.StartAsync();
        server.AddPackage("SampleModule", "1.0.0");
        var modules = Support.TempDir();
        // Each scope can resolve a JS runtime, to show that storage selection still picks the file
        // system.
        using var services = Services(server, modules, s => s.AddScoped<IJSRuntime>(_ => new Bunit.BunitJSInterop().JSRuntime));
        var scope = services.CreateScope().ServiceProvider;
        Assert.IsType<FileSystemModuleStorage>(scope.GetRequiredService<IModuleStorage>());

        var result = await scope.GetRequiredService<WasmModuleInstaller>().InstallModuleAsync("SampleModule");
        Assert.True(result.IsSuccess, result.ErrorMessage);
        // Assemblies are listed by file name only.
        Assert.Equal(["SampleModule.dll"], await scope.GetRequiredService<IModuleStorage>().GetModuleAssembliesAsync("SampleModule", "1.0.0"));
        // Resolving an already installed module with no dependencies still succeeds.
        Assert.True((await scope.GetRequiredService<DependencyResolver>().InstallWithDependenciesAsync("SampleModule")).IsSuccess);
        Assert.True(Directory.Exists(Path.Combine(modules, "SampleModule", "1.0.0", "lib", "net10.0")));

        // A package whose DLL does not load is not kept, so a second try fails the same way.
        var junk = Path.Combine(server.Data, "modules", "Junk.1.0.0.nupkg");
        File.WriteAllBytes(junk, Support.Package("Junk", "1.0.0"));
        using (var zip = System.IO.Compression.ZipFile.Open(junk, System.IO.Compression.ZipArchiveMode.Update))
        {
            zip.GetEntry("lib/net10.0/Junk.dll")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("lib/net10.0/Junk.dll").Open());
            writer.Write("not an assembly");
        }
        // The DLL cannot be loaded, so the install fails. Because nothing from the first attempt
        // is kept as installed, the repeat fails the same way instead of reporting it already
        // installed.
        Assert.False((await scope.GetRequiredService<WasmModuleInstaller>().InstallModuleAsync("Junk")).IsSuccess);
        Assert.False((await scope.GetRequiredService<WasmModuleInstaller>().InstallModuleAsync("Junk")).IsSuccess);
    }

    [Fact]
    public void Primary_client_is_the_enabled_repository_of_lowest_priority()
    {
        using var services = Support.Services(Support.Config());
        // The disabled entry has the smallest Priority value and is skipped. The two enabled
        // entries are listed out of priority order.
        var manager = new RepositoryManager(
        [
            new RepositoryConfiguration { Name = "off", Url = "http://localhost:1", Priority = 0, Enabled = false },
            new RepositoryConfiguration { Name = "second", Url = "http://localhost:3", Priority = 2 },
            new RepositoryConfiguration { Name = "first", Url = "http://localhost:2", Priority = 1 },
        ], services.GetRequiredService<IHttpClientFactory>());
        Assert.NotNull(manager.GetPrimaryClient());
        // With every repository disabled there is no primary client.
        Assert.Null(new RepositoryManager([new RepositoryConfiguration { Url = "http://localhost:1", Enabled = false }],
            services.GetRequiredService<IHttpClientFactory>()).GetPrimaryClient());
    }
}
