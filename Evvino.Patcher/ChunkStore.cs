/*
 * Packs game bytes into Brotli chunks named by the SHA-256 of their raw bytes and maps each name
 * to its place in the store. It unpacks a chunk only when its size and hash match the manifest
 * entry. ManifestSigner signs exact manifest bytes with an ECDSA key and checks them against a
 * detached signature, so a single changed byte makes Verify return false.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Evvino.Patcher;

/// <summary>
/// The chunk store. A chunk is a run of the game's bytes, compressed with Brotli and
/// named by the SHA-256 hash of its uncompressed bytes.
/// </summary>
public static class ChunkStore
{
    /// <summary>The folder chunks are kept in.</summary>
    public const string FOLDER = "chunks";

    /// <summary>The suffix a compressed chunk wears on disk.</summary>
    public const string EXTENSION = ".br";

    /// <summary>How long a chunk's hash is, as lowercase hex.</summary>
    private const int HASH_LENGTH = 64;

    /// <summary>The Brotli quality chunks are compressed at.</summary>
    private const int BROTLI_QUALITY = 6;

    /// <summary>The Brotli window size, as a power of two.</summary>
    private const int BROTLI_WINDOW = 22;

    /// <summary>True when <paramref name="text"/> names a chunk.</summary>
    public static bool IsHash(string text) =>
        text is { Length: HASH_LENGTH } && text.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>Names the chunk <paramref name="data"/> are.</summary>
    public static string HashOf(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Where a chunk sits in the store, given its hash; throws on anything that
    /// names no chunk.
    /// </summary>
    public static string PathOf(string hash)
    {
        // HashOf yields lowercase hex, which is the only form IsHash accepts. A hash beginning 3f
        // lands at chunks/3f/<hash>.br, using forward slashes as PatchPaths expects.
        if (!IsHash(hash)) throw new ArgumentException($"Not a chunk hash: {hash}", nameof(hash));
        return $"{FOLDER}/{hash[..2]}/{hash}{EXTENSION}";
    }

    /// <summary>Compresses bytes into a chunk's bytes.</summary>
    public static byte[] Compress(ReadOnlySpan<byte> data)
    {
        // A window setting of 22 lets matches reach back about 4 MiB (2^22 bytes).
        using var encoder = new BrotliEncoder(BROTLI_QUALITY, BROTLI_WINDOW);
        // The buffer is sized to the worst case, so one final-block call can finish and any status
        // other than Done means the encoder failed. The range then copies out only the written
        // bytes.
        var buffer = new byte[BrotliEncoder.GetMaxCompressedLength(data.Length)];
        if (encoder.Compress(data, buffer, out _, out var written, isFinalBlock: true) is not OperationStatus.Done)
            throw new InvalidOperationException("A chunk didn't compress.");
        return buffer.AsSpan(0, written).ToArray();
    }

    /// <summary>
    /// Puts a chunk's bytes back together and proves them right: it must decompress,
    /// have the size the manifest said, and hash to the chunk's name.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> compressed, PatchChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        // The buffer holds exactly the promised size. Output longer than that makes TryDecompress
        // return false, and shorter output fails the written check, so both count as damage before
        // any hashing.
        var data = new byte[chunk.Size];
        if (!BrotliDecoder.TryDecompress(compressed, data, out var written) || written != chunk.Size ||
            HashOf(data) != chunk.Hash)
            throw new InvalidDataException($"Chunk {chunk.Hash[..12]} is damaged.");
        return data;
    }
}

/// <summary>
/// Signs and checks manifests with ECDSA over SHA-256; the signature is a DER
/// sequence of the two curve integers.
/// </summary>
public static class ManifestSigner
{
    /// <summary>The signature scheme, as BouncyCastle names it; its output is the DER sequence.</summary>
    private const string ALGORITHM = "SHA-256withECDSA";

    /// <summary>Seals the manifest with an ECDSA private key, in PEM form, returning the detached signature.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> manifest, string privateKeyPem)
    {
        // The curve comes from the imported key. The DER form makes the signature's length vary
        // with the sizes of its two integers.
        var key = ReadPem(privateKeyPem);
        var signer = SignerUtilities.GetSigner(ALGORITHM);
        signer.Init(true, key is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter)key);
        signer.BlockUpdate(manifest.ToArray(), 0, manifest.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Checks a detached ECDSA signature against a PEM public key.</summary>
    public static bool Verify(ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> signature, string publicKeyPem)
    {
        var verifier = SignerUtilities.GetSigner(ALGORITHM);
        verifier.Init(false, (AsymmetricKeyParameter)ReadPem(publicKeyPem));
        verifier.BlockUpdate(manifest.ToArray(), 0, manifest.Length);
        return verifier.VerifySignature(signature.ToArray());
    }

    /// <summary>A key, or for an "EC PRIVATE KEY" block the whole pair, out of PEM text.</summary>
    private static object ReadPem(string pem)
    {
        using var reader = new StringReader(pem);
        return new PemReader(reader).ReadObject() ?? throw new ArgumentException("No key in the PEM text.", nameof(pem));
    }
}
