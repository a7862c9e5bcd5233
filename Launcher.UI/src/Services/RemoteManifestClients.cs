/*
 * Fetch the release metadata over HTTP: the client version text, the client or install manifest
 * (checked against an expected SHA-256 when one is given), the PCK index, and an archive's
 * internal manifest beside the index, checked by the size, hash, name and file count the index
 * records. ReleaseMetadataFallback hands each of them one URL at a time.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Core;

namespace Launcher.UI.Services;

internal static class RemoteMetadataHttp
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    internal static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static async Task<byte[]> GetAsync(string url, CancellationToken token)
    {
        using var response = await Http.GetAsync(url, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    public static void CheckSha256(byte[] body, string expectedSha256, string what)
    {
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(body)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SHA-256 не совпадает: " + what);
    }
}

internal static class RemoteClientVersionClient
{
    public static async Task<string> FetchAsync(string url, CancellationToken token)
    {
        string version = Encoding.UTF8.GetString(await RemoteMetadataHttp.GetAsync(url, token)).Trim().TrimStart('\uFEFF');
        return string.IsNullOrWhiteSpace(version)
            ? throw new InvalidDataException("Сервер вернул пустую версию клиента.")
            : version;
    }
}

internal sealed record RemoteManifestResult(ClientManifest Manifest);

internal static class RemoteManifestClient
{
    public static Task<RemoteManifestResult> FetchAsync(string url, CancellationToken token) =>
        FetchAsync(url, null, token);

    public static async Task<RemoteManifestResult> FetchAsync(string url, string? expectedSha256, CancellationToken token)
    {
        byte[] body = await RemoteMetadataHttp.GetAsync(url, token);
        if (!string.IsNullOrWhiteSpace(expectedSha256))
            RemoteMetadataHttp.CheckSha256(body, expectedSha256, url);
        ClientManifest manifest = JsonSerializer.Deserialize<ClientManifest>(body, RemoteMetadataHttp.Options)
            ?? throw new InvalidDataException("Manifest пуст.");
        return new RemoteManifestResult(manifest);
    }
}

internal static class RemotePckManifestClient
{
    public static async Task<PckPatchManifest> FetchAsync(string url, CancellationToken token) =>
        PckPatchManifestLoader.LoadJson(Encoding.UTF8.GetString(await RemoteMetadataHttp.GetAsync(url, token)));
}

internal static class RemotePckInternalManifestClient
{
    public static async Task<PckInternalManifest> FetchAsync(string indexUrl, PckArchiveManifest archive, CancellationToken token)
    {
        // InternalManifestPath is relative to the folder of the index URL.
        string relative = string.Join('/', archive.InternalManifestPath.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        byte[] body = await RemoteMetadataHttp.GetAsync(new Uri(new Uri(indexUrl), relative).AbsoluteUri, token);
        if (body.Length != archive.InternalManifestSize)
            throw new InvalidDataException("Размер internal manifest не совпадает: " + archive.Name);
        RemoteMetadataHttp.CheckSha256(body, archive.InternalManifestSha256, archive.InternalManifestPath);
        PckInternalManifest manifest = PckPatchManifestLoader.LoadInternalJson(Encoding.UTF8.GetString(body));
        if (!string.Equals(manifest.ArchiveName, archive.Name, StringComparison.OrdinalIgnoreCase) ||
            manifest.Files.Count != archive.InternalFileCount)
            throw new InvalidDataException("Internal manifest не соответствует архиву: " + archive.Name);
        return manifest;
    }
}
