/*
 * Keeps module assemblies in the browser's IndexedDB through JavaScript that is run by eval over
 * JS interop. A package stream is unzipped in memory, and each DLL under lib/ is written to the
 * modules store under a moduleId:version:name key. An InstalledModuleInfo record is then written
 * to the metadata store under moduleId:version. Every public operation first runs
 * EnsureInitializedAsync, either directly or through GetMetadataAsync, and each script opens the
 * database, does its work and closes it, so no connection is held between calls. Whether a module
 * counts as installed is judged from metadata alone.
 */
namespace MelnoLia.AMS.Storage;

using Microsoft.JSInterop;
using System.Text.Json;
using System.IO.Compression;

public class IndexedDBModuleStorage : IModuleStorage
{
    // Increment this version when schema changes to force database recreation
    private const string DbName = "melnolia_modules";
    private const int DbVersion = 2;
    private const string ModulesStore = "modules";
    private const string MetadataStore = "metadata";

    private readonly IJSRuntime _jsRuntime;
    /// <summary>
    /// Set only after the setup script finishes without throwing, so a failed setup is retried on
    /// the next call. The flag belongs to each instance, so every new instance runs the check
    /// again.
    /// </summary>
    private bool _initialized = false;
    
    public IndexedDBModuleStorage(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }
    
    private async Task EnsureInitializedAsync()
    {
        if (_initialized) return;
        
        // Setup runs in three steps: it opens the database without a version to read the current
        // one, deletes it when that version is older than DbVersion, and then opens it at
        // DbVersion so that onupgradeneeded creates any missing store. By the IndexedDB standard,
        // opening without a version creates a missing database at version 1, which the next step
        // then deletes. An open error reads as version 0 and skips the delete, while a blocked
        // delete is only warned about before setup continues. The interop call awaits the promise
        // returned by the async function.
        await _jsRuntime.InvokeVoidAsync("eval", $@"
            (async () => {{
                // Check current version and delete old database if needed
                const existingVersion = await new Promise((resolve) => {{
                    const request = indexedDB.open('{DbName}');
                    request.onsuccess = () => {{
                        const db = request.result;
                        const version = db.version;
                        db.close();
                        resolve(version);
                    }};
                    request.onerror = () => resolve(0);
                }});

                // If old version exists, delete it
                if (existingVersion > 0 && existingVersion < {DbVersion}) {{
                    await new Promise((resolve, reject) => {{
                        const deleteReq = indexedDB.deleteDatabase('{DbName}');
                        deleteReq.onsuccess = () => resolve();
                        deleteReq.onerror = () => reject(deleteReq.error);
                        deleteReq.onblocked = () => {{
                            console.warn('Database deletion blocked - close all tabs');
                            resolve(); // Continue anyway
                        }};
                    }});
                }}

                // Open with new version
                const db = await new Promise((resolve, reject) => {{
                    const request = indexedDB.open('{DbName}', {DbVersion});
                    request.onerror = () => reject(request.error);
                    request.onsuccess = () => {{
                        const db = request.result;
                        db.close(); // Close immediately after creation
                        resolve(db);
                    }};
                    request.onupgradeneeded = (e) => {{
                        const db = e.target.result;
                        // Create stores
                        if (!db.objectStoreNames.contains('{ModulesStore}')) {{
                            db.createObjectStore('{ModulesStore}');
                        }}
                        if (!db.objectStoreNames.contains('{MetadataStore}')) {{
                            db.createObjectStore('{MetadataStore}');
                        }}
                    }};
                }});
            }})();
        ");
        
        _initialized = true;
    }
    
    /// <summary>
    /// Copies the whole package into memory so ZipArchive gets a seekable stream. Every lib/ DLL is
    /// collected before any write, so a corrupt archive throws before IndexedDB is touched.
    /// </summary>
    public async Task StoreModuleAsync(string moduleId, string version, Stream packageStream)
    {
        await EnsureInitializedAsync();

        // Read all assemblies from NuGet package first
        using var memoryStream = new MemoryStream();
        await packageStream.CopyToAsync(memoryStream);
        memoryStream.Position = 0;
        
        var assemblies = new List<(string name, byte[] data)>();
        
        using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read, leaveOpen: true))
        {
            foreach (var entry in archive.Entries)
            {
                // The match runs on the full entry path and is case-sensitive. This means
                // lib/net8.0/Foo.dll and lib/net9.0/Foo.dll both match, map to the same key below,
                // and the later put replaces the earlier one.
                if (entry.FullName.StartsWith("lib/") && entry.FullName.EndsWith(".dll"))
                {
                    var assemblyName = Path.GetFileName(entry.FullName);
                    using var entryStream = entry.Open();
                    using var assemblyMemory = new MemoryStream();
                    await entryStream.CopyToAsync(assemblyMemory);
                    assemblies.Add((assemblyName, assemblyMemory.ToArray()));
                }
            }
        }
        
        // Store each assembly separately in IndexedDB
        foreach (var (name, data) in assemblies)
        {
            // For module Foo, version 1.0.0 and Foo.dll, the key is Foo:1.0.0:Foo.dll.
            // GetModuleAssemblyAsync and DeleteModuleAsync rebuild keys in the same form.
            var key = $"{moduleId}:{version}:{name}";
            // Bytes are cast to int because JsonSerializer writes a byte[] as a base64 string,
            // whereas ints turn {1, 2} into [1,2], an array the Uint8Array constructor accepts.
            // Each assembly gets its own open, transaction and close, and the script waits for the
            // transaction's complete event.
            await _jsRuntime.InvokeVoidAsync("eval", $@"
                (async () => {{
                    const db = await new Promise((resolve, reject) => {{
                        const request = indexedDB.open('{DbName}', {DbVersion});
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    const tx = db.transaction('{ModulesStore}', 'readwrite');
                    const store = tx.objectStore('{ModulesStore}');
                    store.put(new Uint8Array({JsonSerializer.Serialize(data.Select(b => (int)b))}), {JsonSerializer.Serialize(key)});
                    await new Promise((resolve, reject) => {{
                        tx.oncomplete = resolve;
                        tx.onerror = () => reject(tx.error);
                    }});
                    db.close();
                }})();
            ");
        }
        
        // Store metadata
        var metadata = new InstalledModuleInfo
        {
            ModuleId = moduleId,
            Version = version,
            InstalledDate = DateTime.UtcNow,
            Assemblies = assemblies.Select(a => a.name).ToList()
        };
        
        // Metadata is written last, so if an assembly write throws, no record exists and
        // IsModuleInstalledAsync still reports the module as missing.
        await StoreMetadataAsync(moduleId, version, metadata);
    }
    
    public async Task<Stream?> GetModuleAssemblyAsync(string moduleId, string version, string assemblyName)
    {
        await EnsureInitializedAsync();

        var key = $"{moduleId}:{version}:{assemblyName}";
        
        try
        {
            // The stored Uint8Array comes back through interop as a byte[]. A missing key resolves
            // to undefined, and in that case the script returns null.
            var data = await _jsRuntime.InvokeAsync<byte[]>("eval", $@"
                (async () => {{
                    const db = await new Promise((resolve, reject) => {{
                        const request = indexedDB.open('{DbName}', {DbVersion});
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    const tx = db.transaction('{ModulesStore}', 'readonly');
                    const store = tx.objectStore('{ModulesStore}');
                    const data = await new Promise((resolve, reject) => {{
                        const request = store.get({JsonSerializer.Serialize(key)});
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    db.close();
                    return data ? new Uint8Array(data) : null;
                }})();
            ");
            
            // A null from the script and any failure caught below both reach the caller as a null
            // stream.
            return data != null ? new MemoryStream(data) : null;
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Depends on the metadata record only, so assembly entries without a record do not count.
    /// </summary>
    public async Task<bool> IsModuleInstalledAsync(string moduleId, string version)
    {
        var metadata = await GetMetadataAsync(moduleId, version);
        return metadata != null;
    }
    
    public async Task<IEnumerable<InstalledModuleInfo>> GetInstalledModulesAsync()
    {
        try
        {
            await EnsureInitializedAsync();

            // getAll returns values in key order, so modules come back sorted by their
            // moduleId:version key strings.
            var json = await _jsRuntime.InvokeAsync<string>("eval", $@"
                (async () => {{
                    const db = await new Promise((resolve, reject) => {{
                        const request = indexedDB.open('{DbName}', {DbVersion});
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    const tx = db.transaction('{MetadataStore}', 'readonly');
                    const store = tx.objectStore('{MetadataStore}');
                    const allKeys = await new Promise((resolve, reject) => {{
                        const request = store.getAllKeys();
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    const allValues = await new Promise((resolve, reject) => {{
                        const request = store.getAll();
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    db.close();
                    return JSON.stringify(allValues);
                }})();
            ");
            
            // The empty and "null" checks cover a script result with no JSON array in it.
            if (string.IsNullOrEmpty(json) || json == "null")
            {
                return Enumerable.Empty<InstalledModuleInfo>();
            }
            
            // Deserialization depends on the stored objects keeping the property names that
            // JsonSerializer wrote in StoreMetadataAsync, because matching is case-sensitive by
            // default. Any failure falls to the catch and yields an empty list.
            var allModules = JsonSerializer.Deserialize<List<InstalledModuleInfo>>(json);
            return allModules ?? Enumerable.Empty<InstalledModuleInfo>();
        }
        catch
        {
            return Enumerable.Empty<InstalledModuleInfo>();
        }
    }
    
    /// <summary>
    /// Assembly keys come from the metadata's Assemblies list, so only entries named there are
    /// removed. Assemblies go first and metadata last: if a step throws, the method returns false
    /// and the record remains, so a later call can find and remove the rest.
    /// </summary>
    public async Task<bool> DeleteModuleAsync(string moduleId, string version)
    {
        try
        {
            var metadata = await GetMetadataAsync(moduleId, version);
            if (metadata == null) return false;
            
            // Delete all assemblies
            foreach (var assembly in metadata.Assemblies)
            {
                var key = $"{moduleId}:{version}:{assembly}";
                await _jsRuntime.InvokeVoidAsync("eval", $@"
                    (async () => {{
                        const db = await new Promise((resolve, reject) => {{
                            const request = indexedDB.open('{DbName}', {DbVersion});
                            request.onerror = () => reject(request.error);
                            request.onsuccess = () => resolve(request.result);
                        }});
                        const tx = db.transaction('{ModulesStore}', 'readwrite');
                        const store = tx.objectStore('{ModulesStore}');
                        store.delete({JsonSerializer.Serialize(key)});
                        await new Promise((resolve, reject) => {{
                            tx.oncomplete = resolve;
                            tx.onerror = () => reject(tx.error);
                        }});
                        db.close();
                    }})();
                ");
            }
            
            // Delete metadata
            var metadataKey = $"{moduleId}:{version}";
            await _jsRuntime.InvokeVoidAsync("eval", $@"
                (async () => {{
                    const db = await new Promise((resolve, reject) => {{
                        const request = indexedDB.open('{DbName}', {DbVersion});
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    const tx = db.transaction('{MetadataStore}', 'readwrite');
                    const store = tx.objectStore('{MetadataStore}');
                    store.delete({JsonSerializer.Serialize(metadataKey)});
                    await new Promise((resolve, reject) => {{
                        tx.oncomplete = resolve;
                        tx.onerror = () => reject(tx.error);
                    }});
                    db.close();
                }})();
            ");
            
            return true;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Returns the names recorded at store time without reading the modules store, and an unknown
    /// id or version gives an empty sequence.
    /// </summary>
    public async Task<IEnumerable<string>> GetModuleAssembliesAsync(string moduleId, string version)
    {
        var metadata = await GetMetadataAsync(moduleId, version);
        return metadata?.Assemblies ?? Enumerable.Empty<string>();
    }
    
    private async Task StoreMetadataAsync(string moduleId, string version, InstalledModuleInfo metadata)
    {
        await EnsureInitializedAsync();
        
        var key = $"{moduleId}:{version}";
        // The JSON text is placed into the script as an object literal, so IndexedDB stores an
        // object rather than a string. GetMetadataAsync turns that object back into JSON with
        // JSON.stringify.
        var json = JsonSerializer.Serialize(metadata);
        
        await _jsRuntime.InvokeVoidAsync("eval", $@"
            (async () => {{
                const db = await new Promise((resolve, reject) => {{
                    const request = indexedDB.open('{DbName}', {DbVersion});
                    request.onerror = () => reject(request.error);
                    request.onsuccess = () => resolve(request.result);
                }});
                const tx = db.transaction('{MetadataStore}', 'readwrite');
                const store = tx.objectStore('{MetadataStore}');
                store.put({json}, {JsonSerializer.Serialize(key)});
                await new Promise((resolve, reject) => {{
                    tx.oncomplete = resolve;
                    tx.onerror = () => reject(tx.error);
                }});
                db.close();
            }})();
        ");
    }
    
    /// <summary>
    /// Returns null for a missing record and also for any failure, including setup errors, because
    /// the try block covers EnsureInitializedAsync.
    /// </summary>
    private async Task<InstalledModuleInfo?> GetMetadataAsync(string moduleId, string version)
    {
        try
        {
            await EnsureInitializedAsync();
            
            var key = $"{moduleId}:{version}";
            var json = await _jsRuntime.InvokeAsync<string>("eval", $@"
                (async () => {{
                    const db = await new Promise((resolve, reject) => {{
                        const request = indexedDB.open('{DbName}', {DbVersion});
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    const tx = db.transaction('{MetadataStore}', 'readonly');
                    const store = tx.objectStore('{MetadataStore}');
                    const data = await new Promise((resolve, reject) => {{
                        const request = store.get({JsonSerializer.Serialize(key)});
                        request.onerror = () => reject(request.error);
                        request.onsuccess = () => resolve(request.result);
                    }});
                    db.close();
                    return data ? JSON.stringify(data) : null;
                }})();
            ");
            
            if (string.IsNullOrEmpty(json) || json == "null")
            {
                return null;
            }
            
            return JsonSerializer.Deserialize<InstalledModuleInfo>(json);
        }
        catch
        {
            return null;
        }
    }
}
