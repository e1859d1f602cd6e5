/*
 * Covers modules loaded at runtime from signed packages on disk, and the message bus between
 * modules. The constructor makes an Ed25519 key pair: Publish signs with the private key and the
 * verifier trusts the public one, so only packages published here verify. Runtime wires a
 * file-system package source and a loader that verifies before registering through
 * ModuleRegistryRegistrar. It also returns the registry that loader fills. Tests resolve a package
 * from the source and pass it to the loader. The bus tests count deliveries from PublishAsync and
 * record what each handler received.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Modules.Runtime;
using MelnoLia.AMS.Services;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace MelnoLia.AMS.Tests;

/// <summary>Signed runtime packages, and messages between modules.</summary>
public class RuntimeAndMessageTests
{
    /// <summary>
    /// The private key signs in Publish. The raw encoded public key becomes the verifier's trust
    /// root.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key;
    private readonly byte[] _trustRoot;

    public RuntimeAndMessageTests()
    {
        var generator = new Ed25519KeyPairGenerator();
        // xUnit builds a new instance per test, so every test signs with its own random key.
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        _key = (Ed25519PrivateKeyParameters)pair.Private;
        _trustRoot = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
    }

    /// <summary>
    /// Copies each DLL from disk under lib/net10.0/ in a zip held in memory; with no arguments the
    /// archive holds no DLL. leaveOpen keeps the stream usable after the archive is disposed, which
    /// completes the zip before ToArray.
    /// </summary>
    private static byte[] Nupkg(params (string Name, string Source)[] dlls)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, source) in dlls)
                zip.CreateEntryFromFile(source, $"lib/net10.0/{name}");
        return stream.ToArray();
    }

    /// <summary>Writes package.nupkg, package.sha256 and package.sig as the package source reads them.</summary>
    private void Publish(string root, string id, string version, byte[] nupkg, Func<byte[], byte[]>? signature = null, string? sha = null)
    {
        // Packages are laid out as <root>/<id>/<version>/.
        var dir = Directory.CreateDirectory(Path.Combine(root, id, version)).FullName;
        File.WriteAllBytes(Path.Combine(dir, "package.nupkg"), nupkg);
        // By default the hash file holds the lowercase hex SHA-256 of the package bytes; passing
        // sha writes that text instead.
        File.WriteAllText(Path.Combine(dir, "package.sha256"), sha ?? Convert.ToHexString(SHA256.HashData(nupkg)).ToLowerInvariant());
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(nupkg, 0, nupkg.Length);
        // The signature always covers the real package bytes. The optional callback alters it
        // before it is written, and the default leaves it unchanged.
        File.WriteAllBytes(Path.Combine(dir, "package.sig"), (signature ?? (s => s))(signer.GenerateSignature()));
    }

    private (FileSystemRuntimeModulePackageSource Source, RuntimeModuleLoader Loader, ModuleRegistry Registry) Runtime(string root)
    {
        // Each call gets a new registry, so registered modules are never shared between tests.
        var registry = new ModuleRegistry(NullLogger<ModuleRegistry>.Instance);
        return (new FileSystemRuntimeModulePackageSource(root, NullLogger.Instance),
            new RuntimeModuleLoader(new ModuleRegistryRegistrar(registry), new RuntimeModuleVerifier(_trustRoot), NullLogger.Instance),
            registry);
    }

    [Fact]
    public async Task Signed_package_loads_once_per_version_into_the_registry_and_unloads()
    {
        var root = Support.TempDir();
        Publish(root, "SampleModule", "1.0.0", Nupkg(("SampleModule.dll", Support.SampleDll)));
        Publish(root, "SampleModule", "2.0.0", Nupkg(("SampleModule.dll", Support.SampleDll)));
        var (source, loader, registry) = Runtime(root);

        // The package exists, so the resolved result is not null.
        var result = await loader.LoadAsync((await source.ResolveAsync("SampleModule", "1.0.0", default))!, default);
        Assert.True(result.Ok, result.Error);
        Assert.Equal("Sample", result.ModuleName);
        Assert.True(registry.IsModuleRegistered("Sample"));
        // Loading the same id and version again succeeds without adding a second registration.
        Assert.True((await loader.LoadAsync((await source.ResolveAsync("SampleModule", "1.0.0", default))!, default)).Ok);
        Assert.Equal(1, registry.Count);

        var other = (await source.ResolveAsync("SampleModule", "2.0.0", default))!;
        // Another version of an id that is already loaded is refused until that id is unloaded.
        Assert.False((await loader.LoadAsync(other, default)).Ok);
        Assert.True(await loader.UnloadAsync("SampleModule", default));
        // A second unload finds nothing loaded and returns false.
        Assert.False(await loader.UnloadAsync("SampleModule", default));
        // Unloading lets go of the module in the host, so the id loads anew.
        Assert.False(registry.IsModuleRegistered("Sample"));
        Assert.True((await loader.LoadAsync(other, default)).Ok);
        Assert.True(registry.IsModuleRegistered("Sample"));
    }

    [Fact]
    public async Task Bad_packages_are_refused_with_their_reason()
    {
        var root = Support.TempDir();
        var good = Nupkg(("SampleModule.dll", Support.SampleDll));
        // BadSig flips one signature bit. BadHash keeps a valid signature but writes a wrong hash
        // file. NoDll has no DLL, and NoModule has a DLL with no IAppModule type.
        Publish(root, "BadSig", "1.0.0", good, s => { s[0] ^= 1; return s; });
        Publish(root, "BadHash", "1.0.0", good, sha: new string('a', 64));
        Publish(root, "NoDll", "1.0.0", Nupkg());
        Publish(root, "NoModule", "1.0.0", Nupkg(("NoModule.dll", typeof(Assert).Assembly.Location)));
        // Two DLLs, where Aaa.dll holds no IAppModule type and sits beside Sample.dll.
        Publish(root, "Acme.Sample", "1.0.0", Nupkg(("Aaa.dll", typeof(Assert).Assembly.Location), ("Sample.dll", Support.SampleDll)));
        var (source, loader, _) = Runtime(root);
        // Returns only the error text, which is null on success.
        async Task<string?> Load(string id) => (await loader.LoadAsync((await source.ResolveAsync(id, "1.0.0", default))!, default)).Error;

        Assert.Equal("signature verification failed", await Load("BadSig"));
        // A wrong hash file is reported with the same message as a bad signature.
        Assert.Equal("signature verification failed", await Load("BadHash"));
        Assert.Equal("no entry DLL found in package", await Load("NoDll"));
        Assert.Equal("no IAppModule implementation found in assembly", await Load("NoModule"));
        Assert.Null(await Load("Acme.Sample"));
    }

    [Fact]
    public async Task Package_source_refuses_traversal_and_malformed_signature_or_hash_files()
    {
        var root = Support.TempDir();
        var good = Nupkg(("SampleModule.dll", Support.SampleDll));
        // Short writes a 63-byte signature where Ed25519 produces 64, and Hash writes a
        // 3-character hash.
        Publish(root, "Short", "1.0.0", good, s => s[..63]);
        Publish(root, "Hash", "1.0.0", good, sha: "abc");
        Publish(root, "Fine", "1.0.0", good);
        var (source, _, _) = Runtime(root);

        // Ids or versions containing .., malformed signature or hash files, and unknown versions
        // all resolve to null; of these calls only Fine 1.0.0 resolves.
        Assert.Null(await source.ResolveAsync("..", "1.0.0", default));
        Assert.Null(await source.ResolveAsync("Fine", "../1.0.0", default));
        Assert.Null(await source.ResolveAsync("Short", "1.0.0", default));
        Assert.Null(await source.ResolveAsync("Hash", "1.0.0", default));
        Assert.Null(await source.ResolveAsync("Fine", "9.9.9", default));
        Assert.NotNull(await source.ResolveAsync("Fine", "1.0.0", default));
    }

    [Fact]
    public async Task Modules_exchange_messages_through_the_bus_from_the_container()
    {
        using var services = Support.Services(Support.Config());
        var bus = services.GetRequiredService<ModuleEventBus>();
        var orders = new List<string>();
        var billing = new List<string>();
        // The Orders subscription ends with the using at the end of the test; Billing's is
        // disposed by hand midway.
        using var ordersSubscription = bus.Subscribe("Orders", m => { orders.Add(m.MessageType); return Task.CompletedTask; });
        var billingSubscription = bus.Subscribe("Billing", m => { billing.Add(((IModuleMessage<int>)m).Payload.ToString()); return Task.CompletedTask; });

        // A message with no target reaches both subscribers, so the count is 2.
        Assert.Equal(2, await bus.PublishAsync(new ModuleMessage<int>("Shop", "order.placed", 42)));
        // targetModule limits delivery to Billing.
        Assert.Equal(1, await bus.PublishAsync(new ModuleMessage<int>("Shop", "invoice", 7, targetModule: "Billing")));
        billingSubscription.Dispose();
        // After Billing's disposal only Orders receives, so Billing saw 42 and 7 but never this 1.
        Assert.Equal(1, await bus.PublishAsync(new ModuleMessage<int>("Shop", "order.placed", 1)));

        Assert.Equal(["order.placed", "order.placed"], orders);
        Assert.Equal(["42", "7"], billing);
    }

    [Fact]
    public async Task Subscription_filters_match_type_and_source_and_a_failing_handler_spares_the_rest()
    {
        var bus = new ModuleEventBus(NullLogger<ModuleEventBus>.Instance);
        var seen = new List<string>();
        // A filters on message type ping and B on source Shop, while C has no filter and always
        // throws.
        bus.Subscribe("A", m => { seen.Add("type:" + m.SourceModule); return Task.CompletedTask; }, messageTypeFilter: "ping");
        bus.Subscribe("B", m => { seen.Add("source:" + m.MessageType); return Task.CompletedTask; }, sourceModuleFilter: "Shop");
        bus.Subscribe("C", _ => throw new InvalidOperationException());

        // PING still matches A's ping filter, so the type filter ignores case, and B matches on
        // source. C's failure is left out of the count of 2 without stopping the others.
        Assert.Equal(2, await bus.PublishAsync(new ModuleMessage("Shop", "PING")));
        // Neither filter matches, and C again throws, so no delivery counts.
        Assert.Equal(0, await bus.PublishAsync(new ModuleMessage("Other", "pong")));
        // The third argument targets B, so only B receives it.
        Assert.Equal(1, await bus.PublishAsync(new ModuleMessage("Shop", "pong", "B")));
        // Sorted, because this test does not rely on the order in which handlers run.
        Assert.Equal(["source:PING", "source:pong", "type:Shop"], seen.Order());
    }
}
