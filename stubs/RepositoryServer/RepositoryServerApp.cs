// STAND-IN for the module repository and the domain/platform API that AMS talks to; neither server
// is part of this project. It serves what lies in its data folder (setting "DataPath", default
// ./data beside the project):
//   modules/*.nupkg     module packages: a zip with lib/net10.0/*.dll and a .nuspec naming the
//                       package id, version and dependencies (as `dotnet pack` writes them)
//   products/*.json     products: { id, version, theme, modules: [{ moduleId, versionConstraint,
//                       order, required, configuration }] }
//   domains.json        the domains it starts with (DomainInfo objects); changes live in memory
//   platform.json       the platform configuration (PlatformInfo)
//   policies.json       { tenantPins: [...], agentRoles: { "<agentId>": [{ id, name }] },
//                         rolePins: [...] } for agent reconciliation
// Each package's SHA-256 is computed and the package signed with an Ed25519 key made at start-up.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace MelnoLia.Stubs.RepositoryServer;

public static class RepositoryServerApp
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var data = Path.GetFullPath(app.Configuration["DataPath"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
        var keys = new Ed25519KeyPairGenerator();
        keys.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var keyPair = keys.GenerateKeyPair();
        var publicKey = ((Ed25519PublicKeyParameters)keyPair.Public).GetEncoded();
        var privateKey = (Ed25519PrivateKeyParameters)keyPair.Private;
        var domains = new ConcurrentDictionary<string, JsonObject>(
            ReadJson<List<JsonObject>>(Path.Combine(data, "domains.json"))?.Select(d => KeyValuePair.Create((string)d["id"]!, d)) ?? []);

        // --- Modules -----------------------------------------------------------------------
        List<Package> Packages() => Directory.Exists(Path.Combine(data, "modules"))
            ? Directory.GetFiles(Path.Combine(data, "modules"), "*.nupkg").Select(Package.Read).ToList()
            : [];
        List<Package> Versions(string id) => Packages()
            .Where(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => SortableVersion(p.Version)).ToList();
        object Describe(Package p, HttpRequest request)
        {
            var bytes = File.ReadAllBytes(p.File);
            var signer = new Ed25519Signer();
            signer.Init(true, privateKey);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return new
            {
                p.Id,
                p.Version,
                p.Description,
                p.Dependencies,
                Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                Signature = signer.GenerateSignature(),
                SignatureAlgorithm = "Ed25519",
                DownloadUrl = $"{request.Scheme}://{request.Host}/api/modules/{p.Id}/{p.Version}/download"
            };
        }

        app.MapGet("/api/publickey", () => Results.Bytes(publicKey, "application/octet-stream"));
        app.MapGet("/api/modules/{id}", (string id, HttpRequest request) =>
            Versions(id).FirstOrDefault() is { } latest ? Results.Ok(Describe(latest, request)) : Results.NotFound());
        app.MapGet("/api/modules/{id}/versions", (string id, HttpRequest request) =>
            Results.Ok(Versions(id).Select(p => Describe(p, request))));
        app.MapGet("/api/modules/{id}/{version}/download", (string id, string version) =>
            Versions(id).FirstOrDefault(p => p.Version == version) is { } p
                ? Results.File(p.File, "application/octet-stream")
                : Results.NotFound());

        // --- Products ------------------------------------------------------------------------
        List<JsonObject> Products(string id) =>
            (Directory.Exists(Path.Combine(data, "products")) ? Directory.GetFiles(Path.Combine(data, "products"), "*.json") : [])
                .Select(ReadJson<JsonObject>).OfType<JsonObject>()
                .Where(p => string.Equals((string?)p["id"], id, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => SortableVersion((string?)p["version"] ?? "")).ToList();

        app.MapGet("/api/products/{id}", (string id) =>
            Products(id).FirstOrDefault() is { } latest ? Results.Ok(latest) : Results.NotFound());
        app.MapGet("/api/products/{id}/versions", (string id) => Results.Ok(Products(id)));
        app.MapGet("/api/products/{id}/compatibility", (string id, string? version) =>
        {
            var product = Products(id).FirstOrDefault(p => version == null || (string?)p["version"] == version);
            if (product == null)
                return Results.NotFound();
            var warnings = new List<string>();
            var compatible = true;
            foreach (var module in product["modules"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                var moduleId = (string?)module["moduleId"] ?? "";
                var constraint = (string?)module["versionConstraint"];
                var available = Versions(moduleId);
                if (available.Count == 0)
                    warnings.Add($"Module '{moduleId}' is not in the repository");
                else if (constraint != null && !available.Any(p => Satisfies(p.Version, constraint)))
                    warnings.Add($"No version of module '{moduleId}' meets '{constraint}'");
                else
                    continue;
                // Only a required module that cannot be had makes the product incompatible.
                compatible &= !((bool?)module["required"] ?? true);
            }
            return Results.Ok(new { IsCompatible = compatible, Warnings = warnings });
        });

        // --- Domains and platform ------------------------------------------------------------
        app.MapGet("/api/domains", () => Results.Ok(domains.Values));
        app.MapGet("/api/domains/{id}", (string id) =>
            domains.TryGetValue(id, out var d) ? Results.Ok(d) : Results.NotFound());
        app.MapPost("/api/domains", (JsonObject request) =>
        {
            var id = Guid.NewGuid().ToString();
            var domain = new JsonObject
            {
                ["id"] = id,
                ["displayName"] = (string?)request["displayName"] ?? (string?)request["hostname"],
                ["isActive"] = true
            };
            Merge(domain, request);
            domains[id] = domain;
            return Results.Created($"/api/domains/{id}", domain);
        });
        app.MapPut("/api/domains/{id}", (string id, JsonObject request) =>
        {
            if (!domains.TryGetValue(id, out var domain))
                return Results.NotFound();
            Merge(domain, request);
            return Results.Ok(domain);
        });
        app.MapDelete("/api/domains/{id}", (string id) =>
            domains.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
        app.MapPost("/api/domains/{id}/set-primary", (string id) =>
        {
            if (!domains.ContainsKey(id))
                return Results.NotFound();
            foreach (var (key, domain) in domains)
                domain["isPrimary"] = key == id;
            return Results.NoContent();
        });
        app.MapPost("/api/domains/test-db", (DbTest request) =>
        {
            if (!string.Equals(request.Provider, "SQLite", StringComparison.OrdinalIgnoreCase))
                return Results.Ok(new { Success = false, Error = $"Provider '{request.Provider}' cannot be tested by this stand-in" });
            try
            {
                using var connection = new SqliteConnection(request.ConnectionString);
                connection.Open();
                return Results.Ok(new { Success = true, Error = (string?)null });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Success = false, Error = ex.Message });
            }
        });
        app.MapGet("/api/platformconfiguration", () =>
            ReadJson<JsonObject>(Path.Combine(data, "platform.json")) is { } platform ? Results.Ok(platform) : Results.NotFound());

        // --- Agent policies ------------------------------------------------------------------
        JsonArray Policy(string name) =>
            ReadJson<JsonObject>(Path.Combine(data, "policies.json"))?[name]?.AsArray() ?? [];
        bool Owner(JsonNode? pin, string field, Guid? id, bool includeNull) =>
            (string?)pin?[field] is { } owner ? id != null && Guid.Parse(owner) == id : includeNull;

        app.MapGet("/api/tenant-target-policies", (Guid? tenantId, bool includeNullTenant) =>
            Results.Ok(Policy("tenantPins").Where(p => Owner(p, "tenantId", tenantId, includeNullTenant))));
        app.MapGet("/api/agents/{agentId:guid}/roles", (Guid agentId) =>
            Results.Ok(ReadJson<JsonObject>(Path.Combine(data, "policies.json"))?["agentRoles"]?[agentId.ToString()] ?? new JsonArray()));
        app.MapGet("/api/role-target-policies", (Guid? roleId, bool includeNullRole) =>
            Results.Ok(Policy("rolePins").Where(p => Owner(p, "roleId", roleId, includeNullRole))));

        return app;
    }

    private static T? ReadJson<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default;

    private static void Merge(JsonObject target, JsonObject changes)
    {
        foreach (var (key, value) in changes)
            if (value != null)
                target[key] = value.DeepClone();
    }

    private static Version SortableVersion(string version) =>
        Version.TryParse(version.Split('-', '+')[0], out var v) ? v : new Version(0, 0);

    /// <summary>">= x" or an exact version, as the AMS dependency resolver reads constraints.</summary>
    private static bool Satisfies(string version, string constraint) =>
        constraint.StartsWith(">=")
            ? SortableVersion(version) >= SortableVersion(constraint[2..].Trim())
            : version == constraint.Trim();

    private sealed record DbTest(string ConnectionString, string? Provider);

    /// <summary>A .nupkg in the data folder, described by its .nuspec.</summary>
    private sealed record Package(string File, string Id, string Version, string? Description, List<Dependency> Dependencies)
    {
        public static Package Read(string file)
        {
            using var zip = ZipFile.OpenRead(file);
            var entry = zip.Entries.First(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase) && !e.FullName.Contains('/'));
            using var stream = entry.Open();
            var metadata = XDocument.Load(stream).Root!.Elements().First(e => e.Name.LocalName == "metadata");
            string? Field(string name) => metadata.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            // NuGet's "version" of a dependency is its minimum version; "[x]" is exactly x.
            static string Constraint(string range) => range.StartsWith('[') && range.EndsWith(']') && !range.Contains(',')
                ? range[1..^1].Trim()
                : ">=" + range.Trim('[', ']', '(', ')').Split(',')[0];
            var dependencies = metadata.Descendants().Where(e => e.Name.LocalName == "dependency")
                .Select(d => new Dependency((string)d.Attribute("id")!, Constraint((string?)d.Attribute("version") ?? "0")))
                .DistinctBy(d => d.ModuleId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new Package(file, Field("id")!, Field("version")!, Field("description"), dependencies);
        }
    }

    private sealed record Dependency(string ModuleId, string VersionConstraint);
}
