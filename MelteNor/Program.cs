/*
 * The launcher's start: reads its settings beside the exe, lets GameInstall decide whether this copy
 * hands off to an installed one, and otherwise opens the window.
 */
using System.Diagnostics;
using System.Reflection;
using Evvino.Patcher;

namespace MelteNor;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var exe = Assembly.GetEntryAssembly()!.Location;
        var folder = Path.GetDirectoryName(exe)!;
        var settings = LauncherSettings.Load(folder);

        var plan = GameInstall.Decide(folder, settings.Channels, args.Contains(GameInstall.HANDED_OFF_ARGUMENT));
        if (plan.Kind == StartKind.HandOff)
        {
            Run(plan.Launcher!, GameInstall.HANDED_OFF_ARGUMENT);
            return;
        }

        Application.EnableVisualStyles();
        using var http = new HttpClient();
        using var window = new LauncherWindow(exe, settings, http, plan.Kind == StartKind.Installed, args.Contains(SelfUpdate.UPDATED_ARGUMENT));
        Application.Run(window);
    }

    /// <summary>Starts another launcher copy; under Mono a managed exe is run by the runtime itself.</summary>
    public static void Run(string exe, string argument) =>
        Process.Start(new ProcessStartInfo(exe, argument) { UseShellExecute = false })?.Dispose();

    /// <summary>Starts the swapped-in copy and ends this one with the code that asks to be started again.</summary>
    public static void Relaunch(string exe)
    {
        Run(exe, SelfUpdate.UPDATED_ARGUMENT);
        Environment.Exit(LauncherSession.RELAUNCH_EXIT_CODE);
    }
}
