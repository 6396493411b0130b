/*
 * Finds the newest build, checks its signed list, and brings an install folder in line with it.
 * Each listed file is judged current by size and then by a recorded hash and write time, or else
 * by a fresh SHA-256. Pieces of changed files are taken from their old copies where they match,
 * and the rest are downloaded, at most six at a time, into a work folder. Each file is assembled
 * beside its target, hashed, and moved over it. Files recorded earlier but no longer listed are
 * then deleted, and a new state file is saved.
 */
using System.Security.Cryptography;

// Move the files an already-checked Evvino announcement names, and only those.
//
// The update server says which build is newest, and the list for that
// build is accepted only when it is signed by the public key the
// updater is given. The pieces of the build it names are fetched, and
// each file is put together and checked against the list's own
// fingerprint of it before it replaces anything in the build folder.
//
// Each file is put together off to one side. The pieces of the build
// that already sit in a file on the machine are not fetched again. And
// what the list no longer names gets taken back out.

namespace Evvino.Patcher;

/// <summary>Moves one signed announcement's worth of files into a build folder.</summary>
public sealed class PatchUpdater
{
    /// <summary>
    /// Every server read goes through this source: the announcement, the list, its signature, and
    /// each piece at its ChunkStore path.
    /// </summary>
    readonly IPatchSource _source;
    /// <summary>
    /// PEM text handed as-is to ManifestSigner.Verify each time a list is read.
    /// </summary>
    readonly string _publicKey;

    public PatchUpdater(IPatchSource source, string publicKeyPem)
    {
        _source = source;
        _publicKey = publicKeyPem;
    }

    /// <summary>
    /// For version v the list is fetched as manifests/v.json and its signature as
    /// manifests/v.json.sig; the state file and work folder sit directly inside the folder they
    /// serve.
    /// </summary>
    public const string LATEST = "latest.txt";
    public const string MANIFESTS = "manifests/";
    public const string SIGNATURE = ".sig";
    public const string STATE_FILE = "installed.json";
    public const string WORK_FOLDER = ".patch";

    /// <summary>
    /// A file is written under this suffix and then moved onto its real name, so the real name only
    /// ever holds complete content; pieces, assembled files and the state file all do this.
    /// </summary>
    const string NEW_SUFFIX = ".new";
    /// <summary>
    /// Passed as MaxDegreeOfParallelism, so no more than this many piece requests are in flight.
    /// </summary>
    const int PARALLEL_DOWNLOADS = 6;

    /// <summary>Longest version string an announcement may carry.</summary>
    const int MAX_VERSION_LENGTH = 64;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when the state file
    /// is read back.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions JSON = new(
        System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Asks the update server what the newest build is, and then opens
    /// the list that describes it, checked against the public key.
    /// Nothing in the build folder changes.
    /// </summary>
    public async Task<PatchManifest> LatestAsync(CancellationToken cancellationToken)
    {
        // Trim drops a trailing newline or spaces around the published name.
        var version = System.Text.Encoding.UTF8.GetString(await _source.GetAsync(LATEST, cancellationToken).ConfigureAwait(false))
            .Trim();

        // Only ASCII letters and digits pass, so the name cannot add dots or slashes to the
        // manifests/ path. For example "2024a" passes, while "1.2" or "../x" fail.
        if (version.Length == 0 || version.Length > MAX_VERSION_LENGTH
            || !version.All(char.IsAsciiLetterOrDigit))
            throw new InvalidDataException("The update server named no build.");

        // Both objects are fetched before any check, and the signature is verified over exactly
        // these json bytes.
        var json = await _source.GetAsync(MANIFESTS + version + ".json", cancellationToken).ConfigureAwait(false);
        var signature = await _source.GetAsync(MANIFESTS + version + ".json" + SIGNATURE, cancellationToken).ConfigureAwait(false);

        if (!ManifestSigner.Verify(json, signature, _publicKey))
            throw new InvalidDataException("The update isn't signed by Evvino. Nothing was installed.");

        // The name in the file matches the name that announced it.
        // `latest.txt` and the list with its signature could come from
        // different moments -- a half-written publish, a CDN caching
        // one of them -- and a piece downloaded from one build checks
        // out against *that* build's list.
        //
        // Checked on the bytes that were actually opened and read, not
        // on a second copy.
        var manifest = PatchManifest.Parse(json);

        // An ordinal comparison, so "A1" and "a1" count as different builds.
        if (manifest.Version != version)
            throw new InvalidDataException("The update list is for another build.");

        return manifest;
    }

    /// <summary>
    /// True when <paramref name="installFolder"/> already holds the
    /// build <paramref name="manifest"/> describes, i.e. there is
    /// nothing to copy.
    /// </summary>
    public static bool IsInstalled(PatchManifest manifest, string installFolder)
    {
        // A missing or unparsable state file loads with a null Version.
        ArgumentNullException.ThrowIfNull(manifest);

        // Only the recorded version is compared; the files themselves
        // are not hashed here.
        return InstallState.Load(installFolder).Version == manifest.Version;
    }

    /// <summary>Brings <paramref name="installFolder"/> up to <paramref name="manifest"/>.</summary>
    public async Task UpdateAsync(
        PatchManifest manifest,
        string installFolder,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Created first so a fresh install has a folder for the state file, the work folder and
        // the file reads.
        Directory.CreateDirectory(installFolder);
        // Read before anything is written. Its file list is the previous install's record, used
        // below for the write-time shortcut and for deletions.
        var state = InstallState.Load(installFolder);

        progress?.Report(new PatchProgress(PatchPhase.Checking, 0, manifest.Files.Count));
        var changed = new List<PatchFile>();

        // Files are checked one at a time in list order, and progress counts files, not bytes.
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            var path = PatchPaths.Under(installFolder, file.Path);

            if (!await IsCurrentAsync(file, path, state, cancellationToken).ConfigureAwait(false))
                changed.Add(file);

            progress?.Report(new PatchProgress(PatchPhase.Checking, i + 1, manifest.Files.Count));
        }

        // If any file fails its hash, InstallAsync throws here, so stale files stay and the old
        // state file is kept.
        await InstallAsync(changed, installFolder, progress, cancellationToken).ConfigureAwait(false);

        // Files the previous install recorded that the list no longer
        // names are taken back out.
        var wanted = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only recorded paths that PatchPaths.IsSafe accepts are deleted. File.Delete does not
        // throw for a path that is already gone.
        foreach (var gone in state.Files.Keys.Where(p => !wanted.Contains(p) && PatchPaths.IsSafe(p)))
            File.Delete(PatchPaths.Under(installFolder, gone));

        // Built after the moves, so each recorded write time is that of the file just installed,
        // and the next check can skip hashing it.
        InstallState.Of(manifest, installFolder).Save(installFolder);

        progress?.Report(new PatchProgress(PatchPhase.Done, 1, 1));
    }

    /// <summary>Makes <paramref name="file"/> ready on its own.</summary>
    /// <remarks>
    /// <paramref name="reuse"/> is a file whose pieces may be used
    /// instead of downloading them again.
    /// </remarks>
    public async Task UpdateFileAsync(PatchFile file, string target, string? reuse, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);

        // The work folder goes beside the target's own directory, not in an install folder.
        var work = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target))!, WORK_FOLDER);
        // Pieces are reused only from a file that exists; otherwise every piece not already in the
        // work folder is downloaded.
        var local = reuse is not null && File.Exists(reuse)
            ? IndexChunks([reuse]) : new Dictionary<string, LocalChunk>();

        await DownloadAsync([file], local, work, null, cancellationToken).ConfigureAwait(false);
        await AssembleAsync(file, target, local, work, cancellationToken).ConfigureAwait(false);

        Directory.Delete(work, recursive: true);
    }

    /// <summary>Brings <paramref name="changed"/> into <paramref name="installFolder"/>.</summary>
    async Task InstallAsync(
        List<PatchFile> changed,
        string installFolder,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Nothing to install means no work folder is made and no old files are read.
        if (changed.Count == 0) return;

        // Pieces of the build already on disk are not downloaded a
        // second time.
        var work = Path.Combine(installFolder, WORK_FOLDER);
        Directory.CreateDirectory(work);

        // The old copies of the changed files are split into pieces, so any unchanged piece is
        // read from disk instead of fetched.
        var local = IndexChunks(changed.Select(f => PatchPaths.Under(installFolder, f.Path))
            .Where(File.Exists));

        // A piece that one file takes from another file's old copy is kept in the work folder first,
        // since that copy may be replaced before the piece is read, and its offset would then be stale.
        foreach (var (hash, target) in changed
            .SelectMany(f => f.Chunks.Select(c => (c.Hash, PatchPaths.Under(installFolder, f.Path)))).ToList())
        {
            if (!local.TryGetValue(hash, out var copy) || copy.Path == target) continue;

            var path = Path.Combine(work, hash);
            await File.WriteAllBytesAsync(path + NEW_SUFFIX,
                await copy.ReadAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            File.Move(path + NEW_SUFFIX, path, overwrite: true);
            local.Remove(hash);
        }

        await DownloadAsync(changed, local, work, progress, cancellationToken).ConfigureAwait(false);

        // Progress here is in file bytes. For sizes 10 and 30 it reports 0/40, then 10/40 before
        // the second file.
        var total = changed.Sum(f => f.Size);
        long done = 0;

        foreach (var file in changed)
        {
            progress?.Report(new PatchProgress(PatchPhase.Installing, done, total));

            await AssembleAsync(file, PatchPaths.Under(installFolder, file.Path),
                local, work, cancellationToken).ConfigureAwait(false);

            done += file.Size;
        }

        // Reached only when every file assembled. After a throw the folder stays, and
        // DownloadAsync skips the pieces already in it.
        Directory.Delete(work, recursive: true);
    }

    /// <summary>Gets every piece of <paramref name="files"/> that isn't already local.</summary>
    async Task DownloadAsync(
        IReadOnlyList<PatchFile> files,
        Dictionary<string, LocalChunk> local,
        string work,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(work);

        // A piece shared by several files is fetched once. Pieces found locally or already in the
        // work folder are dropped.
        var needed = files.SelectMany(f => f.Chunks)
            .DistinctBy(c => c.Hash)
            .Where(c => !local.ContainsKey(c.Hash)
                && !File.Exists(Path.Combine(work, c.Hash)))
            .ToList();

        // Summed as long so many int-sized pieces cannot overflow.
        var total = needed.Sum(c => (long)c.Size);
        long done = 0;
        progress?.Report(new PatchProgress(PatchPhase.Downloading, 0, total));

        // Cancellation stops new downloads, and the first failure ends the loop by throwing.
        await Parallel.ForEachAsync(needed,
            new ParallelOptions { MaxDegreeOfParallelism = PARALLEL_DOWNLOADS, CancellationToken = cancellationToken },
            async (chunk, ct) =>
            {
                var content = ChunkStore.Decompress(
                    await _source.GetAsync(ChunkStore.PathOf(chunk.Hash), ct).ConfigureAwait(false), chunk);

                var path = Path.Combine(work, chunk.Hash);
                // An interrupted write leaves only the .new name, which the File.Exists check in
                // DownloadAsync does not count.
                await File.WriteAllBytesAsync(path + NEW_SUFFIX, content, ct).ConfigureAwait(false);
                File.Move(path + NEW_SUFFIX, path, overwrite: true);

                // Interlocked.Add returns the running total, so concurrent downloads never lose
                // bytes. Reports can still reach the handler out of order.
                progress?.Report(new PatchProgress(PatchPhase.Downloading,
                    Interlocked.Add(ref done, chunk.Size), total));
            }).ConfigureAwait(false);
    }

    /// <summary>Assembles <paramref name="file"/> beside <paramref name="target"/> and swaps it in.</summary>
    static async Task AssembleAsync(
        PatchFile file,
        string target,
        Dictionary<string, LocalChunk> local,
        string work,
        CancellationToken cancellationToken)
    {
        // The list may place files in subfolders that do not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var building = target + NEW_SUFFIX;

        // The hash is taken over the bytes as they are written, so the assembled file is never
        // read back.
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            using (var output = File.Create(building))
            {
                foreach (var chunk in file.Chunks)
                {
                    // A piece found in an existing file is read from there; any other is expected
                    // in the work folder under its hash name.
                    var content = local.TryGetValue(chunk.Hash, out var copy)
                        ? await copy.ReadAsync(cancellationToken).ConfigureAwait(false)
                        : await File.ReadAllBytesAsync(Path.Combine(work, chunk.Hash), cancellationToken).ConfigureAwait(false);

                    sha.AppendData(content);
                    await output.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                }
            }

            // The list names the piece of *bytes* that is supposed to be
            // at this path, so the assembled file is checked against it
            // before it is allowed to take the name the build opens by.
            if (Convert.ToHexStringLower(sha.GetHashAndReset()) != file.Sha256)
            {
                // Only the partial file goes; the target still holds its old content.
                File.Delete(building);

                throw new InvalidDataException($"{file.Path} didn't come out right; nothing was changed.");
            }
        }

        // The overwriting move happens only after the hash matches.
        File.Move(building, target, overwrite: true);
    }

    /// <summary>True when the file we already have is the one the list names.</summary>
    static async Task<bool> IsCurrentAsync(PatchFile file, string path, InstallState state, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);

        // A missing file or a size mismatch counts as changed without any hashing.
        if (!info.Exists || info.Length != file.Size)
            return false;

        // The modification time of the copy we wrote last time is
        // evidence the bytes haven't moved. On the first run there is
        // no record and every file gets hashed.
        if (state.Files.TryGetValue(file.Path, out var recorded)
            && recorded.Sha256 == file.Sha256 && recorded.WrittenUtc == info.LastWriteTimeUtc)
            return true;

        // With no matching record, the whole file is hashed.
        using var stream = File.OpenRead(path);

        // Lowercase hex compared ordinally, so the list's hash must be lowercase to match.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)) == file.Sha256;
    }

    /// <summary>Records which bytes each piece of <paramref name="paths"/> holds.</summary>
    static Dictionary<string, LocalChunk> IndexChunks(IEnumerable<string> paths)
    {
        // One entry per distinct hash. TryAdd keeps the first place a piece was seen.
        Dictionary<string, LocalChunk> index = [];

        foreach (var path in paths)
        {
            using var stream = File.OpenRead(path);

            foreach (var (offset, content) in Chunker.Split(stream))
                index.TryAdd(ChunkStore.HashOf(content), new(path, offset, content.Length));
        }

        return index;
    }

    /// <summary>
    /// Where a piece already sits on disk: the file, its byte offset and its length.
    /// </summary>
    sealed record LocalChunk(string Path, long Offset, int Size)
    {
        public async Task<byte[]> ReadAsync(CancellationToken cancellationToken)
        {
            // Opens the file on each read. ReadExactlyAsync throws if the file ends before Offset
            // + Size.
            var data = new byte[Size];
            using var stream = File.OpenRead(Path);
            stream.Seek(Offset, SeekOrigin.Begin);
            await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);

            return data;
        }
    }

    /// <summary>
    /// The record saved in the install folder: the installed version, plus each file's hash and
    /// write time, keyed by path.
    /// </summary>
    internal sealed record InstallState(
        string? Version,
        Dictionary<string, InstalledFile> Files)
    {
        public static InstallState Load(string installFolder)
        {
            var file = Path.Combine(installFolder, STATE_FILE);

            try
            {
                // A missing file, a JSON null or malformed JSON each yield an empty record, and
                // every file then gets hashed. Other I/O errors propagate.
                return !File.Exists(file)
                    ? Empty
                    : System.Text.Json.JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(file), JSON)
                        ?? Empty;
            }
            catch (System.Text.Json.JsonException)
            {
                return Empty;
            }
        }

        /// <summary>
        /// Reads each listed file's current write time from disk, keyed without regard to case.
        /// </summary>
        public static InstallState Of(PatchManifest manifest, string installFolder) => new(
            manifest.Version,
            manifest.Files.ToDictionary(
                f => f.Path,
                f => new InstalledFile(f.Sha256,
                    File.GetLastWriteTimeUtc(PatchPaths.Under(installFolder, f.Path))),
                StringComparer.OrdinalIgnoreCase));

        public void Save(string installFolder)
        {
            var file = Path.Combine(installFolder, STATE_FILE);
            var building = file + NEW_SUFFIX;

            // Written under .new and then moved, so the state file is either the old record or the
            // whole new one.
            File.WriteAllBytes(building, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, JSON));
            File.Move(building, file, overwrite: true);
        }

        /// <summary>
        /// A new instance on every access, so callers never share a dictionary.
        /// </summary>
        static InstallState Empty => new(null, new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Hash and write time of one installed file, compared in IsCurrentAsync.
    /// </summary>
    internal sealed record InstalledFile(string Sha256, DateTime WrittenUtc);
}
