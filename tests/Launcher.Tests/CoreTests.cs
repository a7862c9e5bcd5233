/*
 * Checks what the Launcher.Core config loader and the PCK patch manifest loaders accept from
 * inline JSON and which inputs make them throw InvalidDataException. The Index and Archive helpers
 * build a minimal valid archive index, and each refusal case changes one field of it.
 */
using Launcher.Core;

namespace Launcher.Tests;

public sealed class CoreTests
{
    [Fact]
    public void ConfigLoaderResolvesRootsAgainstTheBaseDirectory()
    {
        // The second argument is the base directory, so the relative "client" resolves to
        // /opt/launcher/client. Both camelCase keys here and PascalCase keys below are read.
        var config = LauncherConfigLoader.LoadJson(
            """{"clientRoot":"client","gameExecutable":"element/client.exe","mirrors":["http://127.0.0.1/"]}""",
            "/opt/launcher");

        Assert.Equal(Path.GetFullPath("/opt/launcher/client"), config.ClientRoot);
        // With no game client root given, it falls back to ClientRoot, and release metadata
        // mirrors default to empty.
        Assert.Equal(config.ClientRoot, config.GameClientRoot);
        Assert.Equal(["http://127.0.0.1/"], config.Mirrors);
        Assert.Empty(config.ReleaseMetadataMirrors);

        var separate = LauncherConfigLoader.LoadJson("""{"ClientRoot":"a","GameClientRoot":"b"}""", "/opt/launcher");
        Assert.Equal(Path.GetFullPath("/opt/launcher/b"), separate.GameClientRoot);
        // A JSON literal null is refused with an exception instead of yielding a null config.
        Assert.Throws<InvalidDataException>(() => LauncherConfigLoader.LoadJson("null", "/opt"));
    }

    /// <summary>
    /// Sixty-four 'a' characters form a well-formed hex SHA-256 string, so hash checks pass unless
    /// a case replaces it.
    /// </summary>
    private static string Sha64 => new('a', 64);

    private static string Index(string archives) => "{\"Archives\":[" + archives + "]}";

    /// <summary>
    /// Builds one archive with a single file part, internal manifest fields and a PayloadBundles
    /// array. The defaults load cleanly, and the parameters let a case swap only the name, the part
    /// path or the bundles.
    /// </summary>
    private static string Archive(string name = "surfaces", string part = "element/surfaces.pck", string bundles = "[]") =>
        $"{{\"Name\":\"{name}\",\"Files\":[{{\"Path\":\"{part}\",\"Size\":10,\"Sha256\":\"{Sha64}\"}}]," +
        $"\"InternalManifestPath\":\"surfaces.json\",\"InternalManifestSize\":5,\"InternalManifestSha256\":\"{Sha64}\"," +
        $"\"InternalFileCount\":1,\"PayloadBundles\":{bundles}}}";

    [Fact]
    public void PckIndexLoadsAndRefusesBrokenArchives()
    {
        var index = PckPatchManifestLoader.LoadJson(Index(Archive()));
        Assert.Equal("surfaces", Assert.Single(index.Archives).Name);

        // "SURFACES" differs from "surfaces" only by case and still counts as a duplicate name.
        Assert.Throws<InvalidDataException>(() => PckPatchManifestLoader.LoadJson(Index(Archive() + "," + Archive(name: "SURFACES"))));
        Assert.Throws<InvalidDataException>(() => PckPatchManifestLoader.LoadJson(Index(Archive(part: "../surfaces.pck"))));
        // Replace changes every hash field to "xyz", so non-hex hashes are refused.
        Assert.Throws<InvalidDataException>(() => PckPatchManifestLoader.LoadJson(Index(Archive().Replace(Sha64, "xyz"))));
        // A single bundle with well-formed hashes at other/x.zip is still refused.
        Assert.Throws<InvalidDataException>(() => PckPatchManifestLoader.LoadJson(Index(Archive(
            bundles: $"[{{\"PlanSha256\":\"{Sha64}\",\"Path\":\"other/x.zip\",\"Size\":1,\"Sha256\":\"{Sha64}\"}}]"))));
        Assert.Throws<InvalidDataException>(() => PckPatchManifestLoader.LoadJson("null"));
    }

    [Fact]
    public void InternalManifestRefusesRepeatedPaths()
    {
        // After C# and JSON unescaping, the path is a\b.dds.
        string file = $"{{\"Path\":\"a\\\\b.dds\",\"Size\":1,\"Sha256\":\"{Sha64}\",\"DownloadPath\":\"p/b.dds\"}}";
        var manifest = PckPatchManifestLoader.LoadInternalJson($"{{\"ArchiveName\":\"surfaces\",\"Files\":[{file}]}}");
        Assert.Single(manifest.Files);

        // The second file differs only by case (A\B.dds), so repeated paths are compared
        // case-insensitively. The next case shows that ArchiveName is required.
        Assert.Throws<InvalidDataException>(() =>
            PckPatchManifestLoader.LoadInternalJson($"{{\"ArchiveName\":\"surfaces\",\"Files\":[{file},{file.Replace("a\\\\b", "A\\\\B")}]}}"));
        Assert.Throws<InvalidDataException>(() => PckPatchManifestLoader.LoadInternalJson($"{{\"Files\":[{file}]}}"));
    }
}
