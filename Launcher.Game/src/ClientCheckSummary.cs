/*
 * The outcome of one client check: every file's result in manifest order and the count of each
 * state. The client is valid only when every file is Ok.
 */
namespace Launcher.Game;

public sealed record ClientCheckSummary(IReadOnlyList<ClientFileCheckResult> Files)
{
    public int Total => Files.Count;
    public int Ok => Count(ClientFileState.Ok);
    public int Missing => Count(ClientFileState.Missing);
    public int SizeMismatch => Count(ClientFileState.SizeMismatch);
    public int HashMismatch => Count(ClientFileState.HashMismatch);
    public bool IsValid => Ok == Total;

    private int Count(ClientFileState state) => Files.Count(file => file.State == state);
}
