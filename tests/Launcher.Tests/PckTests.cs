/*
 * Round-trip tests for the PCK library. A shared set of four files is written into a temporary
 * source folder and packed as a version 2 or 3 archive under one of two key profiles. The archive
 * is then read back through the info reader, entry reader, verifier, extractor and hasher. Entry
 * hashes are compared with SHA-256 of the original bytes, so the checks are on content rather than
 * byte layout. Further tests damage the archive, run the multipart packer, and drive the delta
 * writer, which must re-key the archive to a target profile and leave the file byte-for-byte
 * unchanged whenever it throws.
 */
using PckCore;

namespace Launcher.Tests;

public sealed class PckTests
{
    /// <summary>
    /// The two profiles share their last four values and differ in the first two numbers; tests use
    /// the pair to show that a table written under one profile cannot be read with the other.
    /// </summary>
    internal static readonly PckKeyProfile KeysA = new("a", 0x12345678, 0x0BADF00D, -33_685_778, -267_534_609, 1_305_093_103, 1_903_362_424);
    internal static readonly PckKeyProfile KeysB = new("b", -1_466_731_422, -240_896_429, -33_685_778, -267_534_609, 1_305_093_103, 1_903_362_424);

    /// <summary>
    /// Covers a larger file that must compress (asserted below), a small text file and an empty
    /// entry. Keys use backslashes because that is the form the entry reader returns for paths.
    /// </summary>
    internal static readonly Dictionary<string, byte[]> Files = new()
    {
        ["textures\\a.dds"] = Data.Bytes(5000, 1),
        ["textures\\b.dds"] = Data.Random(300, 2),
        ["readme.txt"] = Data.Bytes(40, 3),
        ["empty.bin"] = []
    };

    /// <summary>
    /// Copies each file under "src-&lt;name&gt;/" with forward slashes, so calls with different
    /// names get separate source folders. A version of 2 selects the V2 packer; any other value
    /// selects PackV3. Returns the path of the packed archive.
    /// </summary>
    internal static string Pack(TempDir dir, int version, PckKeyProfile profile, IReadOnlyDictionary<string, byte[]>? files = null, string name = "out.pck")
    {
        foreach (var (path, data) in files ?? Files)
            dir.Write("src-" + name + "/" + path.Replace('\\', '/'), data);
        string output = dir[name];
        if (version == 2)
            PckPackerV2.PackV2(dir["src-" + name], output, profile);
        else
            PckPacker.PackV3(dir["src-" + name], output, profile);
        return output;
    }

    /// <summary>
    /// Reads the table with the given profile, hashes each entry's contents and keys the result by
    /// archive path. A wrong profile fails in ReadEntries before any hashing.
    /// </summary>
    private static Dictionary<string, string> Hashes(string archive, PckKeyProfile profile) =>
        PckEntryHasher.ComputeAll(archive, PckEntryReader.ReadEntries(archive, profile)).ToDictionary(hash => hash.Path, hash => hash.Sha256);

    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    public void PackedArchiveReadsExtractsAndVerifies(int version)
    {
        using var dir = new TempDir();
        string archive = Pack(dir, version, KeysA);

        var info = PckReader.ReadInfo(archive, KeysA);
        // Compared as one tuple so that a failure shows all four values together: one part, four
        // entries, and an offset the reader accepts.
        Assert.Equal((version, 1, Files.Count, true), (info.Version, info.PartCount, info.EntryCount, info.OffsetValid));
        var entries = PckEntryReader.ReadEntries(archive, KeysA);
        // Both sides are ordered, so the test does not depend on the order of entries in the
        // table.
        Assert.Equal(Files.Keys.Order(), entries.Select(entry => entry.Path).Order());
        // A compressed size below the 5000 original bytes shows the packer compressed this entry;
        // the damage test depends on that.
        Assert.True(entries.Single(entry => entry.Path == "textures\\a.dds").CSize < 5000);

        PckVerifier.VerifyAll(archive, entries);
        PckExtractor.ExtractAll(archive, entries, dir["all"]);
        foreach (var (path, data) in Files)
            Assert.Equal(data, File.ReadAllBytes(dir["all/" + path.Replace('\\', '/')]));
        PckExtractor.ExtractEntry(archive, entries.Single(entry => entry.Path == "readme.txt"), dir["one.txt"]);
        Assert.Equal(Files["readme.txt"], File.ReadAllBytes(dir["one.txt"]));
        // Includes empty.bin, so a zero-length entry must also hash to the SHA-256 of no bytes.
        Assert.Equal(Files.ToDictionary(file => file.Key, file => Data.Sha(file.Value)), Hashes(archive, KeysA));

        // The other key profile does not read the table.
        Assert.ThrowsAny<InvalidDataException>(() => PckEntryReader.ReadEntries(archive, KeysB));
        // Repeating Pack with the default name reuses both the src-out.pck folder and out.pck, and
        // the call must end in IOException.
        Assert.Throws<IOException>(() => Pack(dir, version, KeysA));
    }

    [Fact]
    public void MultipartPackerWritesAnArchiveTheReadersTake()
    {
        using var dir = new TempDir();
        foreach (var (path, data) in Files)
            dir.Write("src/" + path.Replace('\\', '/'), data);
        PckPackerV3Multipart.PackV3(dir["src"], dir["multi.pck"], KeysA);

        // For this small input, the multipart packer writes no .pkx companion next to the .pck.
        Assert.False(File.Exists(dir["multi.pkx"]));
        Assert.Equal(Files.ToDictionary(file => file.Key, file => Data.Sha(file.Value)), Hashes(dir["multi.pck"], KeysA));
        // A source folder with no files must be refused. CreateDirectory returns the DirectoryInfo
        // whose full path is passed in.
        Assert.Throws<InvalidDataException>(() => PckPackerV3Multipart.PackV3(Directory.CreateDirectory(dir["empty"]).FullName, dir["x.pck"], KeysA));
    }

    [Fact]
    public void DamagedDataFailsVerificationAndExtraction()
    {
        using var dir = new TempDir();
        string archive = Pack(dir, 3, KeysA);
        var entries = PckEntryReader.ReadEntries(archive, KeysA);
        var compressed = entries.Single(entry => entry.Path == "textures\\a.dds");
        using (var stream = File.OpenWrite(archive))
        {
            // OpenWrite does not truncate, so only 16 bytes are zeroed, starting two bytes into
            // the stored data of the compressed entry; the table stays readable.
            stream.Position = compressed.Offset + 2;
            stream.Write(new byte[16]);
        }

        // Any exception type is accepted; the test only requires verification of the damaged entry
        // to fail.
        Assert.ThrowsAny<Exception>(() => PckVerifier.VerifyAll(archive, [compressed]));
        // A copy of the entry whose path climbs out of the destination folder must be refused by
        // extraction.
        Assert.Throws<InvalidDataException>(() => PckExtractor.ExtractAll(archive, [compressed with { Path = "..\\escape.dds" }], dir["out"]));
        // A 100-byte zero-filled file must be rejected by ReadInfo as not a valid archive.
        Assert.Throws<InvalidDataException>(() => PckReader.ReadInfo(dir.Write("tiny.pck", new byte[100]), KeysA));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    public void DeltaWriterAddsReplacesAndDeletesWithTheTargetKeys(int version)
    {
        using var dir = new TempDir();
        string archive = Pack(dir, version, KeysA);
        byte[] added = Data.Bytes(2000, 7), replaced = Data.Random(100, 8);
        string addPath = dir.Write("payload/new.dds", added), replacePath = dir.Write("payload/b.dds", replaced);
        // Filled by the callback passed to Apply, so the test can check that the callback ran and
        // what parts it saw.
        IReadOnlyList<PckArchivePartStamp>? seenParts = null;

        // Reads with KeysA and writes with KeysB. The Add path uses a forward slash, while the
        // expected hashes below list it as textures\new.dds, so added paths end up in backslash
        // form.
        var result = PckDeltaWriter.Apply(archive, KeysA, KeysB,
        [
            new PckDeltaOperation(PckDeltaOperationKind.Add, "textures/new.dds", addPath, added.Length, Data.Sha(added)),
            new PckDeltaOperation(PckDeltaOperationKind.Replace, "textures\\b.dds", replacePath, replaced.Length, Data.Sha(replaced)),
            new PckDeltaOperation(PckDeltaOperationKind.Delete, "readme.txt")
        ], (parts, entries) => seenParts = parts);

        // The final count is 4: four packed entries, plus one added, minus one deleted. A replace
        // leaves the count unchanged.
        Assert.Equal((version, 1, 1, 1, 4), (result.Version, result.Added, result.Replaced, result.Deleted, result.FinalEntryCount));
        Assert.Single(seenParts!);
        var entries = PckEntryReader.ReadEntries(archive, KeysB);
        PckVerifier.VerifyAll(archive, entries);
        Assert.Equal(new Dictionary<string, string>
        {
            ["textures\\a.dds"] = Data.Sha(Files["textures\\a.dds"]),
            ["textures\\b.dds"] = Data.Sha(replaced),
            ["empty.bin"] = Data.Sha(Array.Empty<byte>()),
            ["textures\\new.dds"] = Data.Sha(added)
        }, Hashes(archive, KeysB));
        // After Apply, the source profile no longer reads the table.
        Assert.ThrowsAny<InvalidDataException>(() => PckEntryReader.ReadEntries(archive, KeysA));
    }

    [Fact]
    public void DeltaWriterWithNoOperationsOnlyChangesTheKeys()
    {
        using var dir = new TempDir();
        string archive = Pack(dir, 3, KeysB);
        // With no operations, Apply must still move the archive from KeysB to KeysA while every
        // entry's content stays the same.
        PckDeltaWriter.Apply(archive, KeysB, KeysA, []);

        Assert.Equal(Files.ToDictionary(file => file.Key, file => Data.Sha(file.Value)), Hashes(archive, KeysA));
        Assert.ThrowsAny<InvalidDataException>(() => PckEntryReader.ReadEntries(archive, KeysB));
    }

    [Fact]
    public void DeltaWriterFailuresLeaveTheArchiveAsItWas()
    {
        using var dir = new TempDir();
        string archive = Pack(dir, 3, KeysA);
        byte[] before = File.ReadAllBytes(archive);
        string payload = dir.Write("payload/new.dds", Data.Bytes(10, 1));

        // The 64-character hash of zeros does not match the 10-byte payload, so the Add is
        // refused.
        Assert.Throws<InvalidDataException>(() => PckDeltaWriter.Apply(archive, KeysA, KeysB,
            [new PckDeltaOperation(PckDeltaOperationKind.Add, "new.dds", payload, 10, new string('0', 64))]));
        // An Add naming readme.txt, an entry already in the archive and given here with no hash,
        // is refused.
        Assert.Throws<InvalidDataException>(() => PckDeltaWriter.Apply(archive, KeysA, KeysB,
            [new PckDeltaOperation(PckDeltaOperationKind.Add, "readme.txt", payload, 10)]));
        // Deleting a path that has no entry is an error rather than a no-op.
        Assert.Throws<InvalidDataException>(() => PckDeltaWriter.Apply(archive, KeysA, KeysB,
            [new PckDeltaOperation(PckDeltaOperationKind.Delete, "none.txt")]));
        // When the callback throws, that exception comes out of Apply unchanged.
        Assert.Throws<InvalidOperationException>(() => PckDeltaWriter.Apply(archive, KeysA, KeysB,
            [new PckDeltaOperation(PckDeltaOperationKind.Add, "new.dds", payload, 10, Data.Sha(Data.Bytes(10, 1)))],
            (_, _) => throw new InvalidOperationException("changed")));

        // None of the four failed calls may leave any change in the archive file.
        Assert.Equal(before, File.ReadAllBytes(archive));
    }
}
