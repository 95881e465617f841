using System.IO.Compression;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Archive readability is bounded by footprint, never by being an archive: a large archive
/// that decompresses into a handful of messages is readable. A zstd header may claim a window
/// of up to 2 GiB (window log 31), so <c>MaxWindowLog2</c> is the memory bound the extractor
/// applies: 24 (16 MiB window) sits below the zstd default limit of 27 and is ample for
/// archives written with default compression parameters.
/// The byte limits bound what one archive can contribute: a compressed input or a forged size
/// claim that decompresses into something unreasonable is refused before reading further. They
/// are configurable head-room caps, not claims about what real archives weigh.
/// </summary>
internal sealed record ArchiveLimits(
    long MaxCompressedBytes,
    long MaxDecompressedBytes,
    int MaxWindowLog2)
{
    /// <summary>
    /// 256 MiB of compressed input and 1 GiB of decompressed content.
    /// </summary>
    public static ArchiveLimits Default { get; } = new(
        MaxCompressedBytes: 256L << 20,
        MaxDecompressedBytes: 1024L << 20,
        MaxWindowLog2: 24);

    /// <summary>
    /// Only the window bound is carried into the decompression options; the byte limits are applied
    /// elsewhere.
    /// </summary>
    public ZstandardDecompressionOptions ToOptions() =>
        new() { MaxWindowLog2 = MaxWindowLog2 };
}

/// <summary>
/// Thrown when decompressed output passes MaxDecompressedBytes, so the archive is refused instead
/// of being read further.
/// </summary>
internal sealed class ArchiveTooLargeException : Exception
{
    public ArchiveTooLargeException()
        : base("Decompressed content exceeds the configured limit.")
    {
    }
}
