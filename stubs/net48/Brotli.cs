/*
 * Stand-in for .NET's BrotliEncoder and BrotliDecoder, which net48 lacks: only the members
 * ChunkStore calls, handing the work to BrotliSharpLib with the quality and window it is given.
 */
using System.Buffers;

namespace System.IO.Compression;

/// <summary>Compresses one whole block at the quality and window it was made with.</summary>
internal readonly struct BrotliEncoder : IDisposable
{
    private readonly int _quality;
    private readonly int _window;

    public BrotliEncoder(int quality, int window)
    {
        _quality = quality;
        _window = window;
    }

    /// <summary>The most a block of this length can take once compressed: Brotli's stored blocks plus their headers.</summary>
    public static int GetMaxCompressedLength(int inputSize) => inputSize + (inputSize >> 14) * 4 + 6;

    public OperationStatus Compress(
        ReadOnlySpan<byte> source, Span<byte> destination, out int bytesConsumed, out int bytesWritten, bool isFinalBlock)
    {
        bytesConsumed = bytesWritten = 0;
        if (!isFinalBlock) return OperationStatus.NeedMoreData;
        var compressed = BrotliSharpLib.Brotli.CompressBuffer(source.ToArray(), 0, source.Length, _quality, _window);
        if (compressed.Length > destination.Length) return OperationStatus.DestinationTooSmall;
        compressed.CopyTo(destination);
        bytesConsumed = source.Length;
        bytesWritten = compressed.Length;
        return OperationStatus.Done;
    }

    public void Dispose() { }
}

/// <summary>Decompresses one whole stream into a buffer that must hold all of it.</summary>
internal static class BrotliDecoder
{
    public static bool TryDecompress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten)
    {
        bytesWritten = 0;
        byte[] data;
        try { data = BrotliSharpLib.Brotli.DecompressBuffer(source.ToArray(), 0, source.Length); }
        catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException or InvalidOperationException) { return false; }
        if (data.Length > destination.Length) return false;
        data.CopyTo(destination);
        bytesWritten = data.Length;
        return true;
    }
}
