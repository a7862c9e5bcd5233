/*
 * Appends bytes to one logical stream spread over a main .pck file and its .pkx and .pkx1 volumes.
 * The main file fills to PckMaxSize, then the .pkx to PkxMaxSize, then the .pkx1 without a cap.
 * The constructor opens existing parts exclusively and records their lengths and the eight header
 * bytes at offset 4. It also checks that each earlier part is full before a later one exists.
 * Callers append, optionally rewrite the size header, then Commit; disposing without Commit
 * truncates every part to its recorded length, restores the header bytes and deletes the volumes
 * this instance created.
 */
using System.Buffers.Binary;

namespace PckCore;

// Файл хранит только служебные типы multipart-записи.
// =====================================================================
// Multipart PCK/PKX/PKX1
// =====================================================================

// Запись непрерывного PCK-потока поверх .pck, .pkx и .pkx1.
// Append без Commit является transient и откатывается при Dispose.
internal sealed class PckMultipartAppendStream : IDisposable
{
    /// <summary>
    /// Capacity of the main file; PkxMaxSize doubles it, so .pkx1 begins at three times this value
    /// in the logical stream.
    /// </summary>
    public const long PckMaxSize = 2147483392L;
    public const long PkxMaxSize = PckMaxSize * 2L;

    private readonly string _pckPath;
    private readonly string _pkxPath;
    private readonly string _pkx1Path;

    /// <summary>
    /// Whether each volume existed at construction; Dispose deletes only the volumes that did not.
    /// </summary>
    private readonly bool _pkxExisted;
    private readonly bool _pkx1Existed;

    /// <summary>
    /// Part lengths at construction, which rollback truncates back to.
    /// </summary>
    private readonly long _originalPckLength;
    private readonly long _originalPkxLength;
    private readonly long _originalPkx1Length;
    /// <summary>
    /// Header bytes 4 through 11 as first read, written back on rollback.
    /// </summary>
    private readonly byte[] _originalHeaderBytes;

    private FileStream _pck;
    private FileStream? _pkx;
    private FileStream? _pkx1;

    /// <summary>
    /// Logical length across all parts; every append lands at this offset.
    /// </summary>
    private long _length;
    private bool _committed;
    private bool _disposed;

    public PckMultipartAppendStream(string pckPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pckPath);

        // Volume paths come from the main path by swapping the extension.
        _pckPath = Path.GetFullPath(pckPath);
        _pkxPath = Path.ChangeExtension(_pckPath, ".pkx");
        _pkx1Path = Path.ChangeExtension(_pckPath, ".pkx1");

        if (!File.Exists(_pckPath))
            throw new FileNotFoundException("PCK file not found.", _pckPath);

        _pkxExisted = File.Exists(_pkxPath);
        _pkx1Existed = File.Exists(_pkx1Path);

        // A .pkx1 without a .pkx cannot fit the fill order, so it is rejected before any part is
        // opened.
        if (_pkx1Existed && !_pkxExisted)
            throw new InvalidDataException("PKX1 существует без PKX.");

        _pck = OpenExisting(_pckPath);

        // The catch closes every part opened so far, so a failed constructor leaves no file held
        // open.
        try
        {
            // Резервная копия байт version + full_size до изменения entryCount.
            _originalHeaderBytes = ReadOriginalHeaderBytes(_pck);

            if (_pkxExisted)
                _pkx = OpenExisting(_pkxPath);

            if (_pkx1Existed)
                _pkx1 = OpenExisting(_pkx1Path);

            _originalPckLength = _pck.Length;
            _originalPkxLength = _pkx?.Length ?? 0L;
            _originalPkx1Length = _pkx1?.Length ?? 0L;

            ValidateLayout();

            // checked turns an overflowing sum into an exception instead of a negative length.
            _length = checked(
                _originalPckLength +
                _originalPkxLength +
                _originalPkx1Length);
        }
        catch
        {
            _pkx1?.Dispose();
            _pkx?.Dispose();
            _pck.Dispose();
            throw;
        }
    }

    public long Length
    {
        get
        {
            ThrowIfDisposed();
            return _length;
        }
    }

    /// <summary>
    /// Writes only ever append, so the position always equals the length.
    /// </summary>
    public long Position => Length;

    /// <summary>
    /// Total length at construction, unaffected by later appends.
    /// </summary>
    public long OriginalLength =>
        checked(_originalPckLength + _originalPkxLength + _originalPkx1Length);

    /// <summary>
    /// Stamps follow part order: main file, then .pkx and .pkx1 when they are open.
    /// </summary>
    public IReadOnlyList<PckArchivePartStamp> GetPartStamps()
    {
        var stamps = new List<PckArchivePartStamp>
        {
            PckArchivePartStamp.Read(_pck)
        };

        if (_pkx != null)
            stamps.Add(PckArchivePartStamp.Read(_pkx));

        if (_pkx1 != null)
            stamps.Add(PckArchivePartStamp.Read(_pkx1));

        return stamps;
    }

    public void Append(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        Append(data.AsSpan());
    }

    public void Append(ReadOnlySpan<byte> data)
    {
        ThrowIfDisposed();

        if (_committed)
            throw new InvalidOperationException("Append после Commit запрещён.");

        while (!data.IsEmpty)
        {
            FileStream target;
            long targetOffset;
            long targetLimit;

            // The part is chosen by logical offset. With _length 10 bytes below PckMaxSize and 30
            // bytes to write, 10 go to the main file and _length reaches PckMaxSize. The next pass
            // then writes 20 bytes at offset 0 of .pkx.
            if (_length < PckMaxSize)
            {
                target = _pck;
                targetOffset = _length;
                targetLimit = PckMaxSize - _length;
            }
            else if (_length < PckMaxSize + PkxMaxSize)
            {
                target = GetOrCreatePkx();
                targetOffset = _length - PckMaxSize;
                targetLimit = (PckMaxSize + PkxMaxSize) - _length;
            }
            else
            {
                target = GetOrCreatePkx1();
                targetOffset = _length - PckMaxSize - PkxMaxSize;
                // The last volume has no cap; the limit only keeps the offset arithmetic within
                // long.
                targetLimit = long.MaxValue - targetOffset;
            }

            // The minimum never exceeds data.Length, so the cast to int cannot overflow.
            int chunk = (int)Math.Min(data.Length, targetLimit);

            if (chunk <= 0)
                throw new IOException("Не удалось продолжить multipart append.");

            // Set explicitly on every pass because UpdateArchiveSizeHeader leaves the main stream
            // at the header, not at its end.
            target.Position = targetOffset;
            target.Write(data[..chunk]);

            _length = checked(_length + chunk);
            data = data[chunk..];
        }
    }

    // Вызывать после добиковки ВСЕХ файлов, но до Commit.
    // Ровно один вызов на multipart-архив.
    // V2 хранит UInt32 full_size; V3 хранит Int64.
    public void UpdateArchiveSizeHeader(int version)
    {
        ThrowIfDisposed();

        if (_committed)
            throw new InvalidOperationException("Изменение header после Commit запрещено.");

        // The size field follows the first four header bytes; version 2 writes 4 bytes here and
        // version 3 writes 8.
        _pck.Position = 4L;

        if (version == 2)
        {
            // A version 2 archive longer than the UInt32 range cannot record its size, so it is
            // refused before anything is written.
            if (_length > uint.MaxValue)
                throw new InvalidDataException("V2 archive size превысил UInt32.");

            Span<byte> raw = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(raw, (uint)_length);
            _pck.Write(raw);
        }
        else if (version == 3)
        {
            Span<byte> raw = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(raw, _length);
            _pck.Write(raw);
        }
        else
        {
            throw new InvalidDataException($"Неподдерживаемая версия PCK: {version}");
        }
    }

    // Flush без закрытия файлов: volume можно перечитать из этого же writer'а
    // для backpatch FileTableOffset / footer SHA1 / AES.
    public void Flush()
    {
        ThrowIfDisposed();

        // flushToDisk pushes operating-system buffers to storage as well as the FileStream buffer.
        _pck.Flush(flushToDisk: true);
        _pkx?.Flush(flushToDisk: true);
        _pkx1?.Flush(flushToDisk: true);
    }

    public void Commit()
    {
        ThrowIfDisposed();

        // A second Commit does nothing.
        if (_committed)
            return;

        Flush();

        // Set only after Flush succeeds, so a failed flush leaves the append to be rolled back on
        // Dispose.
        _committed = true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        Exception? cleanupException = null;

        // A rollback error is held back so the streams still close and new volumes still get
        // deleted.
        if (!_committed)
        {
            try
            {
                RollbackLengths();
            }
            catch (Exception ex)
            {
                cleanupException = ex;
            }
        }

        // Parts must be closed before File.Delete can remove the new volumes below.
        _pkx1?.Dispose();
        _pkx?.Dispose();
        _pck.Dispose();

        // Marked disposed before deletion, so a later Dispose call returns early even if deletion
        // throws.
        _disposed = true;

        // Transient append: удаляются только файлы, созданные этим append.
        // Существовавшие раньше PKX/PKX1 не удаляются даже после внешних правок.
        if (!_committed)
        {
            try
            {
                if (!_pkx1Existed && File.Exists(_pkx1Path))
                    File.Delete(_pkx1Path);

                if (!_pkxExisted && File.Exists(_pkxPath))
                    File.Delete(_pkxPath);
            }
            catch (Exception ex)
            {
                // The first failure is kept and wrapped by the IOException thrown below.
                cleanupException ??= ex;
            }
        }

        if (cleanupException != null)
            throw new IOException("Не удалось полностью откатить multipart append.", cleanupException);
    }

    /// <summary>
    /// Created with CreateNew, so a .pkx that appeared after construction makes the append fail
    /// instead of being overwritten.
    /// </summary>
    private FileStream GetOrCreatePkx()
    {
        if (_pkx != null)
            return _pkx;

        _pkx = OpenNew(_pkxPath);
        return _pkx;
    }

    private FileStream GetOrCreatePkx1()
    {
        if (_pkx1 != null)
            return _pkx1;

        if (_pkx == null)
            throw new InvalidDataException("Нельзя создать PKX1 до PKX.");

        // .pkx must be exactly full, the same rule the constructor enforces for an existing .pkx1.
        if (_pkx.Length != PkxMaxSize)
        {
            throw new InvalidDataException(
                "PKX должен быть заполнен до границы перед созданием PKX1.");
        }

        _pkx1 = OpenNew(_pkx1Path);
        return _pkx1;
    }

    private void ValidateLayout()
    {
        // A main file longer than PckMaxSize would hold bytes at offsets that belong to .pkx.
        if (_pck.Length < 0 || _pck.Length > PckMaxSize)
            throw new InvalidDataException($"Некорректный размер PCK: {_pck.Length}");

        if (_pkx != null)
        {
            // Страница считается записанной только после заполнения PCK до границы.
            if (_pck.Length != PckMaxSize)
            {
                throw new InvalidDataException(
                    "Multipart layout повреждён: PCK не заполнен до границы, но PKX существует.");
            }

            if (_pkx.Length < 0 || _pkx.Length > PkxMaxSize)
                throw new InvalidDataException($"Некорректный размер PKX: {_pkx.Length}");
        }

        if (_pkx1 != null)
        {
            // PKX1 существует только после того, как PKX дошло до своей границы.
            if (_pkx == null || _pkx.Length != PkxMaxSize)
            {
                throw new InvalidDataException(
                    "Multipart layout повреждён: PKX1 существует до полной границы PKX.");
            }
        }
    }

    private void RollbackLengths()
    {
        // Truncation drops the appended bytes; a volume created by this instance goes back to
        // length zero before deletion.
        _pck.SetLength(_originalPckLength);

        if (_pkx != null)
            _pkx.SetLength(_originalPkxLength);

        if (_pkx1 != null)
            _pkx1.SetLength(_originalPkx1Length);

        // Восстановить исходные байты header вместо обнуления/стирания полей.
        // Это возвращает PCK к состоянию до Add для V2 UInt32 и V3 Int64.
        _pck.Position = 4L;
        // Writes the eight saved bytes, covering the whole V3 Int64 field, or the V2 UInt32 plus
        // the four bytes after it.
        _pck.Write(_originalHeaderBytes);

        _pck.Flush(flushToDisk: true);
        _pkx?.Flush(flushToDisk: true);
        _pkx1?.Flush(flushToDisk: true);
    }

    private static byte[] ReadOriginalHeaderBytes(FileStream stream)
    {
        // Twelve bytes are needed to cover the four leading bytes plus the eight saved ones.
        if (stream.Length < 12)
            throw new InvalidDataException("PCK слишком мал для header.");

        var raw = new byte[8];
        // The position is restored afterwards so the caller's stream state does not change.
        long savedPosition = stream.Position;

        try
        {
            stream.Position = 4;

            int offset = 0;
            while (offset < raw.Length)
            {
                int read = stream.Read(raw, offset, raw.Length - offset);

                if (read <= 0)
                {
                    throw new EndOfStreamException(
                        "Не удалось прочитать исходный PCK header.");
                }

                offset += read;
            }

            return raw;
        }
        finally
        {
            stream.Position = savedPosition;
        }
    }

    /// <summary>
    /// Exclusive read-write handle: no other handle can open the part while the append is live.
    /// </summary>
    private static FileStream OpenExisting(string path)
    {
        return new FileStream(
            path,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1024 * 1024,
            FileOptions.SequentialScan);
    }

    /// <summary>
    /// CreateNew throws if the file already exists.
    /// </summary>
    private static FileStream OpenNew(string path)
    {
        return new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1024 * 1024,
            FileOptions.SequentialScan);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
