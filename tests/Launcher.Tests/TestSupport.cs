using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using PatchServer;

namespace Launcher.Tests;

internal static class TestEnvironment
{
    /// <summary>Keeps the stores under %LOCALAPPDATA% (XDG_DATA_HOME here) out of the user's home.</summary>
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("launcher-tests-home-").FullName);
}

/// <summary>Tests that use the stores under %LOCALAPPDATA% run one at a time.</summary>
[CollectionDefinition("LocalAppData", DisableParallelization = true)]
public sealed class LocalAppDataCollection;

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative.Replace('\\', '/'));

    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    public string Write(string relative, byte[] data)
    {
        string full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, data);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

internal static class Data
{
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    public static string Sha(string path) => Sha(File.ReadAllBytes(path));
    public static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>Compressible bytes of a given size, different for each seed.</summary>
    public static byte[] Bytes(int size, int seed) =>
        Enumerable.Range(0, size).Select(index => (byte)((index / 7 + seed * 31) % 251)).ToArray();

    /// <summary>Bytes that do not compress, so ranged downloads move real chunks.</summary>
    public static byte[] Random(int size, int seed)
    {
        var data = new byte[size];
        new System.Random(seed).NextBytes(data);
        return data;
    }
}

/// <summary>stubs/PatchServer serving a folder on 127.0.0.1 for one test.</summary>
internal sealed class Served : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Served(WebApplication app) => _app = app;

    public string Url => PatchServerHost.BaseUrl(_app);

    public static async Task<Served> StartAsync(string folder) => new(await PatchServerHost.StartAsync(folder));

    /// <summary>A mirror that answers every request 503 with Retry-After: 1.</summary>
    public static async Task<Served> StartBusyAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        WebApplication app = builder.Build();
        app.Run(context =>
        {
            context.Response.StatusCode = 503;
            context.Response.Headers.RetryAfter = "1";
            return Task.CompletedTask;
        });
        await app.StartAsync();
        return new(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
