/*
 * Checks whether the launcher should replace itself, using the same signed-list path as the game
 * build. CheckAsync reads the newest list through a PatchUpdater's LatestAsync and rejects any
 * list whose Channel is not the launcher's. LauncherFor then compares the named launcher's hash
 * with the running copy's. PublicSource builds a source with no token that points at the launcher
 * channel.
 */
using System.Net.Http.Json;

// The launcher on the player's own machine, and the build the account
// has been pointed at: two different lists of files, read the same way.
//
// The launcher's list has to be the launcher channel's own. When the
// launcher it names differs from the running copy, that file is handed
// back for the caller to install; a copy started by an update is not
// asked again.

namespace Evvino.Patcher;

/// <summary>Keeps the launcher itself current, and the client it starts.</summary>
public static class SelfUpdate
{
    /// <summary>The one announcement the launcher reads for itself.</summary>
    public const string CHANNEL = "launcher";

    /// <summary>Given once, by the copy the update swap started.</summary>
    public const string UPDATED_ARGUMENT = "--updated";

    /// <summary>The public build, through its own public account.</summary>
    /// <remarks>
    /// No token. The announcement is still checked against the
    /// channel's public key.
    /// </remarks>
    public static IPatchSource PublicSource(HttpClient http, AccountClient account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // Points at the launcher channel's location; the null third argument is where a token
        // would go.
        return new HttpPatchSource(http, account.ChannelUri(CHANNEL), null);
    }

    /// <summary>
    /// The launcher <paramref name="manifest"/> names, or null when it
    /// names none, when the running copy already is it, or when this
    /// copy was started by an update.
    /// </summary>
    public static PatchFile? LauncherFor(
        PatchManifest manifest,
        string? runningSha256,
        bool updatedThisStart)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var launcher = manifest.Launcher;
        // Checked before any hash comparison, so a copy started by the swap never offers itself
        // another update.
        if (launcher is null || updatedThisStart)
            return null;

        // Case-insensitive, so "AB12" equals "ab12". A null running hash never equals a listed
        // one, so the launcher is returned.
        return string.Equals(launcher.Sha256, runningSha256, StringComparison.OrdinalIgnoreCase)
            ? null
            : launcher;
    }

    /// <summary>
    /// Reads the launcher's own announcement through
    /// <c>PatchUpdater.LatestAsync</c>, the same way the build's list
    /// is read, and returns the launcher file to install, if any.
    /// Nothing is downloaded and nothing is moved.
    /// </summary>
    public static async Task<PatchFile?> CheckAsync(
        PatchUpdater updater,
        string? runningSha256,
        bool updatedThisStart,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(updater);

        // The list must be the launcher channel's own.
        var newest = await updater.LatestAsync(cancellationToken).ConfigureAwait(false);

        // An ordinal comparison against "launcher".
        if (newest.Channel != CHANNEL)
            throw new InvalidDataException("The launcher's update list is for another channel.");

        return LauncherFor(newest, runningSha256, updatedThisStart);
    }
}
