/*
 * Tests the patch pipeline from end to end: a build folder is cut into pieces, listed, signed and
 * written out as a publisher would, then read back through the updater as the launcher would. Each
 * test gets its own temp root holding the build, published and install folders, and a fresh key
 * pair. Publish writes the list, its signature and the latest-version file, and the updater is
 * then pointed at that folder. The tests cover install and update, refused lists, damaged pieces,
 * piece cutting, and launcher self-update.
 */
using Evvino.Patcher;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace Evvino.Tests;

/// <summary>A published folder read the way HttpPatchSource reads the server.</summary>
internal sealed class FolderSource(string root) : IPatchSource
{
    /// <summary>
    /// Reads synchronously and returns a completed task, so a missing file throws from the call
    /// itself rather than from the awaited task.
    /// </summary>
    public Task<byte[]> GetAsync(string path, CancellationToken cancellationToken) =>
        Task.FromResult(File.ReadAllBytes(Path.Combine(root, path)));
}

/// <summary>A folder built and signed the way a build is published, and read back as the launcher reads it.</summary>
public sealed class PatchTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root folder, which
    /// Dispose removes.
    /// </summary>
    private readonly string _root = Temp.Folder();
    private readonly string _build, _published, _install;
    /// <summary>
    /// A fresh P-256 pair per instance; a list signed in one test can never check against another
    /// test's key.
    /// </summary>
    private readonly (string Private, string Public) _key = KeyPair();

    /// <summary>
    /// The build has a short text exe, a 3 MiB file in a subfolder and a zero-length file, so
    /// nested paths and empty files both go through publishing.
    /// </summary>
    public PatchTests()
    {
        _build = Path.Combine(_root, "build");
        _published = Path.Combine(_root, "published");
        _install = Path.Combine(_root, "install");
        Directory.CreateDirectory(Path.Combine(_build, "data"));
        File.WriteAllText(Path.Combine(_build, "game.exe"), "the game");
        // Temp.Random seeds with the length, so this file has the same bytes on every run.
        File.WriteAllBytes(Path.Combine(_build, "data", "world.bin"), Temp.Random(3 * 1024 * 1024));
        File.WriteAllBytes(Path.Combine(_build, "empty.txt"), []);
    }

    public void Dispose() => Directory.Delete(_root, true);

    internal static (string Private, string Public) KeyPair()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return (Pem(pair.Private), Pem(pair.Public));
    }

    /// <summary>
    /// PemWriter writes into the StringWriter; flushing its writer before ToString makes sure the
    /// returned text is complete.
    /// </summary>
    private static string Pem(AsymmetricKeyParameter key)
    {
        using var text = new StringWriter();
        var writer = new PemWriter(text);
        writer.WriteObject(key);
        writer.Writer.Flush();
        return text.ToString();
    }

    /// <summary>Builds, signs and publishes the build folder as <paramref name="version"/>.</summary>
    private PatchManifest Publish(string version, string? launcher = null, string channel = "live")
    {
        var template = new PatchManifest(PatchManifest.CURRENT_FORMAT, version, 1, channel, DateTimeOffset.UtcNow, "game.exe", []);
        // Build fills in the file list left empty in the template and writes the pieces under the
        // published folder.
        var manifest = PatchBuilder.Build(_build, launcher, template, new HashSet<string>(), _published);
        var json = manifest.ToJson();
        Directory.CreateDirectory(Path.Combine(_published, "manifests"));
        File.WriteAllBytes(Path.Combine(_published, "manifests", version + ".json"), json);
        File.WriteAllBytes(Path.Combine(_published, "manifests", version + ".json.sig"), ManifestSigner.Sign(json, _key.Private));
        // Written last, so the announced version names a list and signature that are already on
        // disk.
        File.WriteAllText(Path.Combine(_published, PatchUpdater.LATEST), version + "\n");
        return manifest;
    }

    /// <summary>
    /// A new updater each call, reading the published folder and checking signatures with this
    /// instance's public key.
    /// </summary>
    private PatchUpdater Updater() => new(new FolderSource(_published), _key.Public);

    [Fact]
    public async Task A_published_build_installs_and_a_later_one_updates_the_folder()
    {
        Publish("1");
        var updater = Updater();
        var latest = await updater.LatestAsync(CancellationToken.None);
        Assert.False(PatchUpdater.IsInstalled(latest, _install));

        var reports = new List<PatchProgress>();
        await updater.UpdateAsync(latest, _install, new SyncProgress(reports.Add), CancellationToken.None);

        // The relative path is cut from the build path plus one separator, so every build file
        // must match its installed copy byte for byte.
        foreach (var file in Directory.EnumerateFiles(_build, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(_install, file.Substring(_build.Length + 1))));
        Assert.True(PatchUpdater.IsInstalled(latest, _install));
        // The final report is Done with 1 of 1.
        Assert.Equal(new PatchProgress(PatchPhase.Done, 1, 1), reports.Last());
        Assert.Contains(reports, r => r.Phase == PatchPhase.Downloading && r.Done == r.Total && r.Total > 0);

        // The next build drops a file and changes others: the dropped one leaves the folder, and a new
        // file takes its pieces from the old copy of a file that is replaced before it.
        File.Delete(Path.Combine(_build, "empty.txt"));
        File.WriteAllText(Path.Combine(_build, "game.exe"), "the game, patched");
        File.Move(Path.Combine(_build, "data", "world.bin"), Path.Combine(_build, "world.bak"));
        File.WriteAllText(Path.Combine(_build, "data", "world.bin"), "the world, patched");
        var next = Publish("2");
        // No progress sink here, so the update must work with null progress.
        await Updater().UpdateAsync(await Updater().LatestAsync(CancellationToken.None), _install, null, CancellationToken.None);

        Assert.Equal("the game, patched", File.ReadAllText(Path.Combine(_install, "game.exe")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_build, "world.bak")), File.ReadAllBytes(Path.Combine(_install, "world.bak")));
        Assert.False(File.Exists(Path.Combine(_install, "empty.txt")));
        Assert.True(PatchUpdater.IsInstalled(next, _install));
        // A finished update leaves no work folder behind.
        Assert.False(Directory.Exists(Path.Combine(_install, PatchUpdater.WORK_FOLDER)));
    }

    [Fact]
    public async Task A_list_that_is_not_the_signed_one_is_refused()
    {
        Publish("1");
        var list = Path.Combine(_published, "manifests", "1.json");
        // Changing the text changes the bytes, so the stored signature no longer matches.
        File.WriteAllText(list, File.ReadAllText(list).Replace("game.exe", "evil.exe"));
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Updater().LatestAsync(CancellationToken.None));
        Assert.Contains("isn't signed", refused.Message);

        // Signed with another key.
        Publish("1");
        await Assert.ThrowsAsync<InvalidDataException>(() => new PatchUpdater(new FolderSource(_published), KeyPair().Public).LatestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task The_announced_name_must_be_a_plain_version_that_matches_its_list()
    {
        Publish("1");
        // A name holding a path step is refused before any list is trusted.
        File.WriteAllText(Path.Combine(_published, PatchUpdater.LATEST), "../1");
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater().LatestAsync(CancellationToken.None));

        // A signed list under another build's name.
        File.Copy(Path.Combine(_published, "manifests", "1.json"), Path.Combine(_published, "manifests", "2.json"));
        File.Copy(Path.Combine(_published, "manifests", "1.json.sig"), Path.Combine(_published, "manifests", "2.json.sig"));
        File.WriteAllText(Path.Combine(_published, PatchUpdater.LATEST), "2");
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Updater().LatestAsync(CancellationToken.None));
        // The copied list and signature are valid, but the version inside is still 1, so the name
        // and the list disagree.
        Assert.Contains("another build", refused.Message);
    }

    [Fact]
    public async Task A_damaged_piece_stops_the_install_and_keeps_the_old_state()
    {
        var manifest = Publish("1");
        // game.exe is a few bytes, so it must be exactly one piece; Single fails otherwise.
        var piece = manifest.Files.Single(f => f.Path == "game.exe").Chunks.Single();
        // "the gamf" has the same length as "the game", so the size still matches and only the
        // hash check can catch the change.
        File.WriteAllBytes(Path.Combine(_published, ChunkStore.PathOf(piece.Hash)), ChunkStore.Compress("the gamf"u8));

        await Assert.ThrowsAsync<InvalidDataException>(() => Updater().UpdateAsync(manifest, _install, null, CancellationToken.None));
        Assert.False(PatchUpdater.IsInstalled(manifest, _install));
        // Nothing is written into the install folder when a piece fails.
        Assert.False(File.Exists(Path.Combine(_install, "game.exe")));
    }

    [Fact]
    public void Pieces_are_cut_by_content_and_come_back_whole()
    {
        var data = Temp.Random(9 * 1024 * 1024);
        var pieces = Chunker.Split(new MemoryStream(data)).ToList();

        Assert.Equal(data, pieces.SelectMany(p => p.Data).ToArray());
        Assert.All(pieces, p => Assert.InRange(p.Data.Length, 1, Chunker.MAX_SIZE));
        // Every piece but the last is longer than the minimum; only the tail may be short.
        Assert.All(pieces.Take(pieces.Count - 1), p => Assert.True(p.Data.Length > Chunker.MIN_SIZE));
        // Each offset equals the sum of the lengths before it, e.g. pieces of 5 and 7 bytes give
        // offsets 0 and 5.
        Assert.Equal(pieces.Select(p => p.Offset), pieces.Select((p, i) => pieces.Take(i).Sum(q => (long)q.Data.Length)));

        // Bytes put in front move the cuts with them: the later pieces are the same.
        var shifted = Chunker.Split(new MemoryStream([.. new byte[1000], .. data])).Select(p => ChunkStore.HashOf(p.Data)).ToList();
        Assert.Equal(pieces.Skip(1).Select(p => ChunkStore.HashOf(p.Data)), shifted.Skip(1));
        // An empty stream yields no pieces at all.
        Assert.Empty(Chunker.Split(new MemoryStream()));

        var first = pieces[0].Data;
        var chunk = new PatchChunk(ChunkStore.HashOf(first), first.Length);
        Assert.Equal(first, ChunkStore.Decompress(ChunkStore.Compress(first), chunk));
        // Decompress checks the size given in the chunk; one byte short is refused.
        Assert.Throws<InvalidDataException>(() => ChunkStore.Decompress(ChunkStore.Compress(first), chunk with { Size = first.Length - 1 }));
        // Bytes that aren't compressed data are refused as well.
        Assert.Throws<InvalidDataException>(() => ChunkStore.Decompress([1, 2, 3], chunk));
    }

    [Fact]
    public async Task The_launcher_list_names_a_new_launcher_only_when_it_differs()
    {
        var exe = Path.Combine(_root, GameInstall.LAUNCHER_EXE);
        File.WriteAllText(exe, "launcher 2");
        var listed = Publish("1", exe, SelfUpdate.CHANNEL).Launcher!;

        // A hash that differs from the listed one returns the listed launcher.
        Assert.Equal(listed.Sha256, (await SelfUpdate.CheckAsync(Updater(), "old", false, CancellationToken.None))?.Sha256);
        // The same hash in upper case counts as equal, so no update is offered.
        Assert.Null(await SelfUpdate.CheckAsync(Updater(), listed.Sha256.ToUpperInvariant(), false, CancellationToken.None));
        // With the flag set, null comes back even though the hash differs.
        Assert.Null(await SelfUpdate.CheckAsync(Updater(), "old", true, CancellationToken.None));

        var target = Path.Combine(_root, "new", GameInstall.LAUNCHER_EXE);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await Updater().UpdateFileAsync(listed, target, null, CancellationToken.None);
        Assert.Equal("launcher 2", File.ReadAllText(target));

        Publish("2", exe, "live");
        // The launcher is now listed on the live channel, so the check refuses the list.
        await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdate.CheckAsync(Updater(), "old", false, CancellationToken.None));
    }
}

/// <summary>Progress reported on the reporting thread, so a test sees every report before the job ends.</summary>
internal sealed class SyncProgress(Action<PatchProgress> report) : IProgress<PatchProgress>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, which may post to a captured context, this calls the action on the
    /// reporting thread.
    /// </summary>
    public void Report(PatchProgress value)
    {
        // The lock keeps reports from several threads from reaching the list at once.
        lock (this) report(value);
    }
}

internal static class Temp
{
    public static string Folder()
    {
        // A GUID in N format (no dashes) keeps parallel test folders apart.
        var folder = Path.Combine(Path.GetTempPath(), "evvino-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static byte[] Random(int length)
    {
        var data = new byte[length];
        // Seeding with the length makes the data the same for a given length.
        new Random(length).NextBytes(data);
        return data;
    }
}
