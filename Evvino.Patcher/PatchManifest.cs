/*
 * Turns the manifest into compact JSON bytes and reads such bytes back, rejecting any list the
 * launcher cannot act on. Parse uses the same options ToJson writes with, so names round-trip. It
 * then checks the format number, each listed file's path and chunk names through PatchPaths and
 * ChunkStore, and the launch path. PatchNotesDay only formats a heading for a day of notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvino.Patcher;

/// <summary>
/// What the patch server says is current: the version, the file to launch and every
/// file the game should have, each made of named chunks.
/// </summary>
public sealed record PatchManifest(
    int Format,
    string Version,
    int Protocol,
    string Channel,
    DateTimeOffset Created,
    string Launch,
    IReadOnlyList<PatchFile> Files,
    PatchFile? Launcher = null)
{
    /// <summary>The format this build reads. A newer one means the launcher is stale.</summary>
    public const int CURRENT_FORMAT = 1;

    // Web-style names, compact output, and null members left out.
    private static readonly JsonSerializerOptions JSON = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The bytes that get signed and uploaded.</summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, JSON);

    /// <summary>Reads a manifest off the wire or off disk, or says it makes no sense.</summary>
    public static PatchManifest Parse(ReadOnlySpan<byte> json)
    {
        PatchManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<PatchManifest>(json, JSON); }
        catch (JsonException error) { throw new InvalidDataException("The update list is broken.", error); }

        // Both a JSON literal null and a missing files array are caught here, before Format is
        // read, so the next line never reads a null manifest.
        if (manifest?.Files is null) throw new InvalidDataException("The update list is empty.");
        // Only newer formats are refused: with CURRENT_FORMAT at 1, a list marked 2 stops here and
        // a list marked 1 passes.
        if (manifest.Format > CURRENT_FORMAT) throw new InvalidDataException("This update needs a newer launcher.");

        // The launcher's own file, when listed, is checked after the game's files.
        IReadOnlyList<PatchFile> everything = manifest.Launcher is null
            ? manifest.Files
            : [.. manifest.Files, manifest.Launcher];

        // The whole list is rejected if any one entry fails, whether by an unsafe path, a missing
        // chunk list or a chunk name that is not 64 lowercase hex characters.
        foreach (var file in everything)
        {
            if (!PatchPaths.IsSafe(file.Path) || file.Chunks is null ||
                file.Chunks.Any(c => !ChunkStore.IsHash(c.Hash)))
                throw new InvalidDataException($"The update list names a bad file: {file.Path}");
        }

        if (!PatchPaths.IsSafe(manifest.Launch)) throw new InvalidDataException("The update list names a bad game file.");
        return manifest;
    }
}

/// <summary>One file as the game should have it.</summary>
public sealed record PatchFile(string Path, long Size, string Sha256, IReadOnlyList<PatchChunk> Chunks);

/// <summary>A run of bytes, named by what it hashes to.</summary>
public sealed record PatchChunk(string Hash, int Size);

/// <summary>One day's worth of patch notes.</summary>
public sealed record PatchNotesDay(DateOnly Date, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// With the invariant culture, day and month names stay English whatever the player's locale,
    /// and no year is shown.
    /// </summary>
    private const string DAY_FORMAT = "dddd d MMMM";

    /// <summary>The day as a heading, such as "Monday 7 July".</summary>
    public string Title => Date.ToString(DAY_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
}
