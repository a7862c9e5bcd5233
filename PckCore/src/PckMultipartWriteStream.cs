/*
 * Presents a PCK file and its PKX and PKX1 continuation files as one seekable, write-only stream,
 * so a packer can write an archive of any size using ordinary absolute offsets. Each write maps
 * the current virtual position to a part index, that part's start and its limit. It then writes
 * into that part's FileStream at the position minus the part start, splitting the buffer wherever
 * it crosses a limit. The PCK part opens in the constructor, while the PKX and PKX1 parts open
 * only when a write first reaches their range. An archive smaller than PckMaxSize therefore leaves
 * a single file.
 */
namespace PckCore;

/// <summary>
/// Writable virtual stream backed by sequential PCK, PKX and PKX1 part files.
/// File table offsets are absolute virtual offsets. Writing switches part at
/// PckMaxSize and at PckMaxSize + PkxMaxSize; PKX1 takes everything beyond.
/// </summary>
internal sealed class PckMultipartWriteStream : Stream
{
    public const long PckMaxSize = 0x7FFFFF00L;
    public const long PkxMaxSize = 0xFFFFFE00L;

    private readonly string _pckPath;
    private readonly string _pkxPath;
    private readonly string _pkx1Path;
    /// <summary>
    /// Part streams owned by this instance. All are null after disposal, and the PKX and PKX1
    /// fields stay null until a write first lands in their range.
    /// </summary>
    private FileStream? _pck;
    private FileStream? _pkx;
    private FileStream? _pkx1;
    /// <summary>
    /// Virtual position across all parts. Seek and the Position setter change only this value; the
    /// matching part is positioned at the next write.
    /// </summary>
    private long _position;
    /// <summary>
    /// Highest virtual offset written so far, reported as Length. It only grows, because SetLength
    /// is not supported.
    /// </summary>
    private long _length;
    private bool _disposed;

    public PckMultipartWriteStream(string pckPath)
    {
        // All three part names are derived from this full path with Path.ChangeExtension, so a
        // caller can predict them by making the same calls.
        _pckPath = Path.GetFullPath(pckPath);
        _pkxPath = Path.ChangeExtension(_pckPath, ".pkx");
        _pkx1Path = Path.ChangeExtension(_pckPath, ".pkx1");
        string? dir = Path.GetDirectoryName(_pckPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // OpenPart uses FileMode.CreateNew, so construction throws if the PCK file already exists.
        _pck = OpenPart(_pckPath);
    }

    public string PckPath => _pckPath;
    public string PkxPath => _pkxPath;
    public string Pkx1Path => _pkx1Path;
    /// <summary>
    /// True once the PKX part is open, or if a file with its name already exists on disk.
    /// </summary>
    public bool HasPkx => _pkx is not null || File.Exists(_pkxPath);
    public bool HasPkx1 => _pkx1 is not null || File.Exists(_pkx1Path);

    public override bool CanRead => false;
    public override bool CanSeek => true;
    public override bool CanWrite => true;
    public override long Length
    {
        get
        {
            ThrowIfDisposed();
            return _length;
        }
    }

    public override long Position
    {
        get
        {
            ThrowIfDisposed();
            return _position;
        }
        set
        {
            ThrowIfDisposed();
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            _position = value;
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
        {
            throw new ArgumentOutOfRangeException();
        }

        int remaining = count;
        int sourceOffset = offset;
        while (remaining > 0)
        {
            int partIndex = GetPartIndex(_position);
            long partStart = GetPartStart(partIndex);
            long capacity = GetPartLimit(partIndex) - _position;
            // Capacity runs from the virtual position to the part's limit, so a chunk never
            // crosses a boundary, and the cast cannot overflow because the minimum is at most
            // remaining. Example: writing 0x200 bytes at PckMaxSize - 0x100 puts 0x100 bytes at
            // the end of the PCK part, then the loop puts the other 0x100 bytes at offset 0 of the
            // PKX part.
            int chunk = (int)Math.Min(remaining, capacity);
            FileStream part = GetOrCreatePart(partIndex);
            // The part is repositioned for every chunk because Seek, or earlier writes into other
            // parts, may have moved the virtual position.
            part.Position = _position - partStart;
            part.Write(buffer, sourceOffset, chunk);
            _position += chunk;
            sourceOffset += chunk;
            remaining -= chunk;
            if (_position > _length)
            {
                _length = _position;
            }
        }
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ThrowIfDisposed();
        int written = 0;
        while (written < buffer.Length)
        {
            int partIndex = GetPartIndex(_position);
            long partStart = GetPartStart(partIndex);
            long partEnd = GetPartLimit(partIndex);
            // Same splitting loop as the array overload, for callers that pass a span.
            int chunk = (int)Math.Min(buffer.Length - written, partEnd - _position);
            FileStream part = GetOrCreatePart(partIndex);
            part.Position = _position - partStart;
            part.Write(buffer.Slice(written, chunk));
            _position += chunk;
            written += chunk;
            if (_position > _length)
            {
                _length = _position;
            }
        }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        ThrowIfDisposed();
        // SeekOrigin.End is measured from the highest written offset. Targets beyond it are
        // accepted and simply become the next write position.
        long target = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => _length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };

        if (target < 0)
        {
            throw new IOException("Cannot seek before beginning of archive.");
        }

        _position = target;
        return _position;
    }

    public override void Flush()
    {
        ThrowIfDisposed();
        _pck?.Flush();
        _pkx?.Flush();
        _pkx1?.Flush();
    }

    public override void SetLength(long value) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _pck?.Dispose();
                _pkx?.Dispose();
                _pkx1?.Dispose();
            }

            _pck = null;
            _pkx = null;
            _pkx1 = null;
            _disposed = true;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// CreateNew makes opening a part fail instead of overwriting an existing file. The buffer size
    /// 1 &lt;&lt; 20 is 1,048,576 bytes.
    /// </summary>
    private static FileStream OpenPart(string path) =>
        new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20);

    /// <summary>
    /// Part 0 is null only after disposal. Parts 1 and 2 are opened on first use and then cached in
    /// their fields.
    /// </summary>
    private FileStream GetOrCreatePart(int index) => index switch
    {
        0 => _pck ?? throw new ObjectDisposedException(nameof(PckMultipartWriteStream)),
        1 => _pkx ??= OpenPart(_pkxPath),
        2 => _pkx1 ??= OpenPart(_pkx1Path),
        _ => throw new IOException("Archive exceeds supported PCK+PKX+PKX1 size."),
    };

    private static int GetPartIndex(long position)
    {
        if (position < PckMaxSize)
        {
            return 0;
        }

        if (position < PckMaxSize + PkxMaxSize)
        {
            return 1;
        }

        return 2;
    }

    private static long GetPartStart(int index) => index switch
    {
        0 => 0,
        1 => PckMaxSize,
        2 => PckMaxSize + PkxMaxSize,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    /// <summary>
    /// The PKX1 limit is long.MaxValue, so writes in that range are never split.
    /// </summary>
    private static long GetPartLimit(int index) => index switch
    {
        0 => PckMaxSize,
        1 => PckMaxSize + PkxMaxSize,
        2 => long.MaxValue,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
