/*
 * Reads fields at fixed distances from the archive's end, picks the layout by version, decodes the
 * table offset with the profile's key and reports it with a bounds flag rather than rejecting it.
 */
using System.Text;

namespace PckCore;

public static class PckReader
{
    public static PckArchiveInfo ReadInfo(string archivePath, PckKeyProfile profile)
    {
        using PckArchiveStream fs = new(archivePath, false);
        using BinaryReader br = new(fs, Encoding.UTF8, leaveOpen: true);

        // Every layout seeks up to 280 bytes back from the end, so shorter files are rejected
        // first.
        if (fs.Length < 280)
            throw new InvalidDataException("Archive is too small.");

        fs.Seek(-4, SeekOrigin.End);

        short version = br.ReadInt16();
        short patchVersion = br.ReadInt16();

        long tableOffset;
        int indexSize;

        switch (version)
        {
            case 2:
            {
                fs.Seek(-8, SeekOrigin.End);

                indexSize = br.ReadInt32();

                fs.Seek(-272, SeekOrigin.End);

                uint raw = br.ReadUInt32();
                uint key = (uint)profile.Key1;

                // The XOR is done in uint and then widened, so this offset is never negative.
                tableOffset = raw ^ key;

                break;
            }

            case 3:
            {
                fs.Seek(-8, SeekOrigin.End);

                indexSize = br.ReadInt32();

                fs.Seek(-280, SeekOrigin.End);

                tableOffset = br.ReadInt64() ^ profile.Key1;

                break;
            }

            default:
                throw new InvalidDataException(
                    $"Unsupported PCK version: {version}.{patchVersion}");
        }

        long maxTableEnd = version == 3
            ? fs.Length - 288
            : fs.Length - 280;

        // An out-of-range offset is reported, not thrown; for example, a 10,000-byte version 3
        // file accepts offsets 1 to 9,711.
        bool valid =
            tableOffset > 0 &&
            tableOffset < maxTableEnd;

        return new PckArchiveInfo(
            Path.GetFullPath(archivePath),
            version,
            patchVersion,
            fs.PartCount,
            fs.Length,
            indexSize,
            tableOffset,
            valid);
    }
}
