/*
 * Persists plug-in settings as one JSON file in the deployment data directory, using the SHA-256
 * hex of the file bytes as its revision. A single semaphore serializes reads and saves. A save
 * must present the revision it last read, writes to a temporary file that is then moved over the
 * target, and returns a fresh read. A missing file yields defaults with an empty revision.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TG.Agent.Plugins;

namespace HomeBanner.Server;

public sealed class SettingsStore:IDisposable
{
    private readonly PluginDeploymentContext deployment;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, and Disallow turns unknown
    /// members into JsonException, both for stored files and request bodies.
    /// </summary>
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    /// <summary>
    /// With a count of one this acts as a lock; it is not reentrant, which is why SaveAsync calls
    /// ReadCoreAsync instead of ReadAsync.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1,1);
    public SettingsStore(PluginDeploymentContext deployment)=>this.deployment=deployment;
    private string FilePath=>Path.Combine(deployment.DataDirectory,"settings.json");

    /// <summary>
    /// Callers must hold gate. The size check rejects files over 65,536 bytes before loading them,
    /// and since the hash covers exact bytes, even a whitespace edit changes the revision.
    /// </summary>
    private async Task<ConfigurationRequest> ReadCoreAsync(CancellationToken ct)
    {
        if(!File.Exists(FilePath)) return new(string.Empty,new PluginSettings());
        if(new FileInfo(FilePath).Length>64*1024) throw new InvalidDataException("配置文件过大。");
        var bytes=await File.ReadAllBytesAsync(FilePath,ct);
        var value=JsonSerializer.Deserialize<PluginSettings>(bytes,Json)??throw new JsonException("配置无效。");
        Validate(value);
        return new(Convert.ToHexString(SHA256.HashData(bytes)),value);
    }
    public async Task<ConfigurationRequest> ReadAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try{return await ReadCoreAsync(ct);}finally{gate.Release();}
    }
    public async Task<ConfigurationRequest> SaveAsync(ConfigurationRequest request,CancellationToken ct)
    {
        // Validation runs before waiting on gate, so bad input fails without blocking other
        // callers.
        if(request.Settings is null) throw new ArgumentException("配置不能为空。");
        Validate(request.Settings);
        await gate.WaitAsync(ct);
        // A unique name per save keeps concurrent or abandoned temporary files from colliding.
        var temporary=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            // If another save changed the file after the caller's read, the hashes differ and the
            // save is refused.
            if((await ReadCoreAsync(ct)).Revision!=request.Revision) throw new InvalidOperationException("配置已变化，请重新加载。");
            Directory.CreateDirectory(deployment.DataDirectory);
            await File.WriteAllBytesAsync(temporary,JsonSerializer.SerializeToUtf8Bytes(request.Settings,Json),ct);
            // Checking here means a cancelled save leaves the existing file as it was, and the
            // finally block removes the temporary.
            ct.ThrowIfCancellationRequested();
            // Writing completely to the temporary file first means the target is replaced only
            // once the new content is whole.
            File.Move(temporary,FilePath,true);
            // The re-read returns the new revision that the client must send with its next save.
            return await ReadCoreAsync(ct);
        }
        finally
        {
            if(File.Exists(temporary)) File.Delete(temporary);
            gate.Release();
        }
    }
    private static void Validate(PluginSettings settings)
    {
        // CallKey must start with an ASCII letter followed by letters, digits, underscores or
        // hyphens, and \z also rejects a trailing newline; "my-tool_2" passes while "2tool" fails.
        if(string.IsNullOrWhiteSpace(settings.DisplayName) || settings.DisplayName.Length>100
           || string.IsNullOrWhiteSpace(settings.CallKey) || settings.CallKey.Length>100 || !Regex.IsMatch(settings.CallKey,@"^[a-zA-Z][a-zA-Z0-9_-]*\z")
           || string.IsNullOrWhiteSpace(settings.Message) || settings.Message.Length>1000)
            throw new ArgumentException("请检查显示名称、英文调用标识和处理说明。");
    }
    public void Dispose()=>gate.Dispose();
}
