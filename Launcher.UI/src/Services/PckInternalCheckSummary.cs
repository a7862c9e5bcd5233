/*
 * Records for one internal PCK check: the summary counts and lists missing, changed and extra
 * entries. The snapshot keeps the parts and entries it was taken from, so later steps can confirm
 * the archive has not changed.
 */
using Launcher.Core;
using PckCore;

namespace Launcher.UI.Services;

internal sealed record PckInternalCheckSummary(string ArchiveName, int Expected, int Local, int Ok, IReadOnlyList<PckInternalFile> MissingFiles, IReadOnlyList<PckInternalFile> ChangedFiles, IReadOnlyList<string> ExtraPaths, PckCheckSnapshot? Snapshot = null)
{
    /// <summary>
    /// The summary is valid only when there are no missing, changed or extra items.
    /// </summary>
    public int Missing => MissingFiles.Count; public int Changed => ChangedFiles.Count; public int Extra => ExtraPaths.Count; public bool IsValid => Missing == 0 && Changed == 0 && Extra == 0;
}
internal sealed record PckCheckSnapshot(string Path, PckKeyProfile Profile, IReadOnlyList<PckArchiveEntry> Entries, IReadOnlyList<PckArchivePartStamp> Parts, IReadOnlyList<PckEntryHash>? SinglePartLegacyHashes = null)
{
    public void ValidateSource(IReadOnlyList<PckArchivePartStamp> parts, IReadOnlyList<PckArchiveEntry> entries)
    {
        // SequenceEqual compares element by element in order, so any reordering also counts as a
        // change.
        if (!Parts.SequenceEqual(parts) || !Entries.SequenceEqual(entries)) throw new InvalidDataException("PCK изменился после проверки.");
    }
}
