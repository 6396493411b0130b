/*
 * Starts the installed build: the manifest's Launch file under the channel folder, with the
 * player's session handed on through the two environment variables LauncherSession names.
 */
using System.Diagnostics;
using System.Globalization;

namespace Evvino.Patcher;

/// <summary>Starts the game the launcher has installed.</summary>
public static class Launcher
{
    /// <summary>Starts <paramref name="manifest"/>'s Launch file in <paramref name="installFolder"/> for <paramref name="session"/>.</summary>
    public static StartKind Start(string installFolder, PatchManifest manifest, LauncherSession session)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(session);

        var game = PatchPaths.Under(installFolder, manifest.Launch);
        if (!File.Exists(game)) return StartKind.NotInstalled;

        // Environment variables need UseShellExecute off.
        var start = new ProcessStartInfo(game) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(game) };
        start.EnvironmentVariables[LauncherSession.SESSION_ENV] = session.Token;
        start.EnvironmentVariables[LauncherSession.SESSION_EXPIRES_ENV] = session.ExpiresAt.ToString("O", CultureInfo.InvariantCulture);
        Process.Start(start)?.Dispose();
        return StartKind.Installed;
    }
}
