// Stand-in for System.IO.Compression.ZstandardStream and ZstandardDecompressionOptions, an API
// of .NET 11 that net10.0 lacks. Only the members the Probe calls (decompression of a read-only
// stream, the window-log bound, leaveOpen) are here; the zstd work is done by the ZstdSharp.Port
// package. Content errors surface as InvalidDataException, a window above the bound as an
// IOException naming maxWindowLog2.
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace System.IO.Compression;

/// <summary>Options of a zstd decompression: the largest window, as a power of two, accepted.</summary>
public sealed class ZstandardDecompressionOptions
{
    /// <summary>Base-2 log of the largest window a frame may ask for; 0 keeps zstd's default.</summary>
    public int MaxWindowLog2 { get; set; }
}

/// <summary>A read-only stream decompressing the zstd frames of the stream under it.</summary>
public sealed class ZstandardStream : Stream
{
    private readonly DecompressionStream _inner;

    public ZstandardStream(Stream stream, ZstandardDecompressionOptions options, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(options);
        _inner = new DecompressionStream(stream, leaveOpen: leaveOpen);
        if (options.MaxWindowLog2 > 0)
        {
            _inner.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax, options.MaxWindowLog2);
        }
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        try { return _inner.Read(buffer); }
        catch (ZstdException ex) { throw Translate(ex); }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        try { return await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false); }
        catch (ZstdException ex) { throw Translate(ex); }
    }

    private static Exception Translate(ZstdException ex) => ex.Code == ZSTD_ErrorCode.ZSTD_error_frameParameter_windowTooLarge
        ? new IOException("The frame's window exceeds maxWindowLog2.", ex)
        : new InvalidDataException(ex.Message, ex);

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _inner.Dispose(); }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
