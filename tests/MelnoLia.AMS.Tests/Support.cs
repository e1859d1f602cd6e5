/*
 * Support builds test fixtures: unique temp folders, .nupkg archives with a generated nuspec and
 * the sample module's DLL, in-memory configuration, and a service provider registered the way the
 * host does it. StubServer starts a RepositoryServerApp on a loopback address over a temp data
 * folder that already has modules and products subfolders. It reads back the bound URL, and tests
 * drop package files into that data folder for the server to serve. Eventually polls a condition
 * until it holds or the time runs out.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Extensions;
using MelnoLia.Stubs.RepositoryServer;

namespace MelnoLia.AMS.Tests;

/// <summary>Test helpers: temp folders, module packages and the stand-in server.</summary>
public static class Support
{
    public static string SampleDll => typeof(SampleModule.SampleModule).Assembly.Location;

    public static string TempDir()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder
        // under ams-tests and tests never share files.
        var dir = Path.Combine(Path.GetTempPath(), "ams-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a .nupkg holding the sample module's DLL as lib/net10.0/{id}.dll.</summary>
    public static byte[] Package(string id, string version, params (string Id, string Version)[] dependencies)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which writes the
        // zip's central directory; ToArray must therefore run after this block closes.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // For example, ("B", "1.0.0") becomes <dependency id="B" version="1.0.0" />; ids and
            // versions are inserted as-is, without XML escaping.
            var deps = string.Concat(dependencies.Select(d => $"<dependency id=\"{d.Id}\" version=\"{d.Version}\" />"));
            using (var writer = new StreamWriter(zip.CreateEntry($"{id}.nuspec").Open(), Encoding.UTF8))
                writer.Write($"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2012/06/nuspec.xsd\"><metadata><id>{id}</id><version>{version}</version><description>{id}</description><dependencies><group targetFramework=\"net10.0\">{deps}</group></dependencies></metadata></package>");
            // Every package carries the same DLL under a different file name, so all packages
            // expose the same module types.
            zip.CreateEntryFromFile(SampleDll, $"lib/net10.0/{id}.dll");
        }
        return stream.ToArray();
    }

    public static IConfiguration Config(params (string Key, string? Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, v.Value))).Build();

    /// <summary>Services as the host registers them, over the given settings.</summary>
    public static ServiceProvider Services(IConfiguration configuration, Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddLogging();
        // Auto-registration and hot reload are switched off, so only explicitly requested modules
        // are loaded and no file watching starts.
        services.AddMelnoLiaAMS(configuration, o => { o.AutoRegisterModules = false; o.EnableHotReload = false; });
        ModuleRepository.ModuleRepositoryServiceExtensions.AddMelnoLiaModuleRepository(services);
        services.AddDeploymentServices(configuration);
        // Extra registrations run last; when a single service is resolved, the Microsoft container
        // returns the last registration, so these override the defaults.
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>Settings pointing the three module-folder keys at one folder and the repository at a server.</summary>
    public static IConfiguration HostConfig(string modules, string? server = null, params (string, string?)[] more) =>
        Config(new (string, string?)[]
        {
            ("Modules:Directory", modules), ("AMS:ModulesPath", modules), ("AMS:ModuleDirectory", modules),
            ("ModuleRepository:DefaultRepositoryUrl", server), ("MelnoLia:SharedAuth:ApiBaseUrl", server)
        }.Concat(more).ToArray());

    public static async Task Eventually(Func<bool> condition, int seconds = 15)
    {
        // The condition is checked before any delay, so one that already holds returns at once; at
        // the 15-second default this gives roughly 150 polls.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("condition not met");
            await Task.Delay(100);
        }
    }
}

/// <summary>The stand-in repository/domain server on 127.0.0.1, port 0, over a temp data folder.</summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, string data, string url)
    {
        _app = app;
        Data = data;
        Url = url;
    }

    public string Data { get; }
    public string Url { get; }

    public static async Task<StubServer> StartAsync(Action<string>? seed = null)
    {
        var data = Support.TempDir();
        Directory.CreateDirectory(Path.Combine(data, "modules"));
        Directory.CreateDirectory(Path.Combine(data, "products"));
        seed?.Invoke(data);
        // Port 0 lets the operating system pick a free port, so parallel test servers don't
        // collide.
        var app = RepositoryServerApp.Create(["--urls", "http://127.0.0.1:0", "--DataPath", data]);
        app.Logger.LogInformation("stub data {Data}", data);
        await app.StartAsync();
        // The real address exists only after StartAsync binds the socket; the first listed address
        // is used.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StubServer(app, data, url);
    }

    /// <summary>
    /// This writes, for example, Sample.1.0.0.nupkg into the data folder's modules subfolder.
    /// </summary>
    public void AddPackage(string id, string version, params (string, string)[] dependencies) =>
        File.WriteAllBytes(Path.Combine(Data, "modules", $"{id}.{version}.nupkg"), Support.Package(id, version, dependencies));

    /// <summary>
    /// The path is relative to the data root, so a call such as Write("products/x.json", ...) needs
    /// the products folder, which StartAsync creates.
    /// </summary>
    public void Write(string relativePath, string content) =>
        File.WriteAllText(Path.Combine(Data, relativePath), content);

    /// <summary>
    /// This stops and disposes the web app only; the temp data folder stays on disk.
    /// </summary>
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
