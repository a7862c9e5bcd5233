/*
 * Holds two fixed key profiles and opens a packed archive by trying them in order, server first
 * and then source-client. A profile is accepted only if the header reads with a valid table offset
 * and the entry list also reads. The first profile that passes is returned together with that info
 * and those entries. When both fail, each profile's error message goes into one combined
 * exception.
 */
using PckCore;

namespace Launcher.UI.Services;

internal static class LauncherPckPrivateProfile
{
    internal static readonly PckKeyProfile Server = new(
        "server",
        1_815_382_125,
        1_254_207_896,
        -33_685_778,
        -267_534_609,
        1_305_093_103,
        1_903_362_424);

    internal static readonly PckKeyProfile SourceClient = new(
        "source-client",
        -1_466_731_422,
        -240_896_429,
        -33_685_778,
        -267_534_609,
        1_305_093_103,
        1_903_362_424);

    internal static readonly IReadOnlyList<PckKeyProfile> ReadProfiles = [Server, SourceClient];

    internal static PckReadableArchive OpenReadable(string archivePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        List<string> failures = [];
        foreach (PckKeyProfile profile in ReadProfiles)
        {
            try
            {
                PckArchiveInfo info = PckReader.ReadInfo(archivePath, profile);
                if (!info.OffsetValid)
                {
                    throw new InvalidDataException($"Некорректный FileTableOffset: {profile.Name}");
                }

                IReadOnlyList<PckArchiveEntry> entries = PckEntryReader.ReadEntries(archivePath, profile);
                return new PckReadableArchive(profile, info, entries);
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or NotSupportedException or ArgumentException or OverflowException)
            {
                // Only I/O, data-format, unsupported, argument and overflow exceptions move on to
                // the next profile; any other exception type escapes at once.
                failures.Add($"{profile.Name}: {exception.Message}");
            }
        }

        throw new InvalidDataException(
            "PCK не читается ни server, ни source-client." + Environment.NewLine + string.Join(Environment.NewLine, failures));
    }
}

/// <summary>
/// Result of OpenReadable: the profile that worked, the header info and the entries read with it.
/// </summary>
internal sealed record PckReadableArchive(
    PckKeyProfile Profile,
    PckArchiveInfo Info,
    IReadOnlyList<PckArchiveEntry> Entries);
