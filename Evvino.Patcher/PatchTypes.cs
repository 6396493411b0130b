/*
 * Holds the types shared by the patcher: the interface every server read goes through, the phases
 * progress reports carry, and the kinds of outcome a start can have.
 */
namespace Evvino.Patcher;

/// <summary>
/// PatchUpdater asks it for paths such as "latest.txt" and "manifests/…", and expects the raw bytes
/// of the object back.
/// </summary>
public interface IPatchSource
{
    /// <summary>Reads one object out of the place the announcements live.</summary>
    Task<byte[]> GetAsync(string path, CancellationToken cancellationToken);
}

/// <summary>What an install or an update can be doing.</summary>
public enum PatchPhase
{
    /// <summary>Comparing what is on disk with what the announcement names — no writes yet.</summary>
    Checking,

    /// <summary>Fetching pieces no copy on this machine already has.</summary>
    Downloading,

    /// <summary>Putting the downloaded files into the folder.</summary>
    Installing,

    /// <summary>
    /// Reported once, as 1 of 1, after the new state file is saved.
    /// </summary>
    Done
}

/// <summary>How far a phase has come: <paramref name="Done"/> of <paramref name="Total"/> files or bytes.</summary>
public sealed record PatchProgress(PatchPhase Phase, long Done, long Total);

/// <summary>What <see cref="Launcher.Start"/> did.</summary>
public enum StartKind
{
    /// <summary>The build started.</summary>
    Installed,

    /// <summary>No build on disk; the acquisition program is running in its place.</summary>
    HandOff,

    /// <summary>No build on disk, and this machine runs no acquisition program.</summary>
    NotInstalled
}
