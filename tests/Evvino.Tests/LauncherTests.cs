/*
 * Drives the launcher window end to end against a separate stub server. StubFixture copies the
 * built launcher assembly into a scratch folder, starts the stub under mono on a fixed local
 * address with that folder, and waits for its ready line; the stub's settings file there is what
 * points each window at it. Each test copies the launcher exe and that settings file into its own
 * folder, then runs on one shared STA thread through OnUi. There it opens windows, sets their
 * fields, activates widgets and pumps WinForms messages until the window's Job finishes, before
 * asserting on screen, status and files. All test classes in the assembly run one after another.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using Evvino.Patcher;
using MelteNor;
using MelteNor.Ui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvino.Tests;

/// <summary>The stub server, started once, publishing the launcher folder it wrote launcher.json into.</summary>
public sealed class StubFixture : IDisposable
{
    /// <summary>
    /// The stub is told to listen on this prefix, and every window reaches it through the settings
    /// file copied from Folder.
    /// </summary>
    public const string PREFIX = "http://localhost:8479/";
    public readonly string Folder = Temp.Folder();
    private readonly Process _stub;

    public StubFixture()
    {
        // The assembly that defines LauncherWindow becomes the published launcher, which later
        // copies are compared with when they update themselves.
        File.Copy(typeof(LauncherWindow).Assembly.Location, Path.Combine(Folder, GameInstall.LAUNCHER_EXE));
        // The stub's path comes from assembly metadata keyed "StubServer"; Single throws if there
        // is none or more than one.
        var exe = typeof(StubFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StubServer").Value!;
        _stub = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{Folder}\" {PREFIX}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Blocks until the stub prints its ready line; if its output ends first, ReadLine gives
        // null and the loop stops without it.
        while (_stub.StandardOutput.ReadLine() is { } line && !line.StartsWith("Stub login service")) { }
        // Goes on reading the rest of the output in the background so the redirected pipe never
        // fills and stalls the stub.
        _ = _stub.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        // Ends the stub before its folder is deleted.
        _stub.Kill();
        _stub.Dispose();
        Directory.Delete(Folder, true);
    }
}

/// <summary>The launcher window's jobs, clicked through as a player would, against the stub server.</summary>
public sealed class LauncherTests : IClassFixture<StubFixture>, IDisposable
{
    /// <summary>
    /// Folder for this test's copy of the launcher, where settings, login file and game files end
    /// up.
    /// </summary>
    private readonly string _folder = Temp.Folder(), _exe;
    private readonly HttpClient _http = new();
    /// <summary>
    /// Windows opened during a test, disposed on the UI thread when OnUi's action ends, whether it
    /// passed or failed.
    /// </summary>
    private readonly List<LauncherWindow> _windows = [];
    /// <summary>
    /// Static, so one UI thread serves every test of this class, one action at a time.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThread = Start();

    private static BlockingCollection<Action> Start()
    {
        var work = new BlockingCollection<Action>();
        // Runs queued actions forever in order; as a background thread it doesn't keep the test
        // process alive.
        var thread = new Thread(() => { foreach (var test in work.GetConsumingEnumerable()) test(); }) { IsBackground = true };
        // WinForms windows need a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public LauncherTests(StubFixture stub)
    {
        _exe = Path.Combine(_folder, GameInstall.LAUNCHER_EXE);
        foreach (var file in new[] { GameInstall.LAUNCHER_EXE, LauncherSettings.FILE })
            File.Copy(Path.Combine(stub.Folder, file), Path.Combine(_folder, file));
    }

    /// <summary>
    /// Runs a test on the one thread kept for the windows, with a WinForms context so the window's awaits
    /// come back to it; under Mono that context posts to the thread that first used it.
    /// </summary>
    private void OnUi(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            // Set on each run so the window's awaits post their continuations back to this thread,
            // where Pump processes them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { test(); }
            catch (Exception e) { failure = e; }
            finally { foreach (var window in _windows) window.Dispose(); }
            done.Set();
        });
        done.Wait();
        // Rethrows the UI thread's failure on the test thread with its original stack trace, so
        // xUnit reports it.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Polls done, processing window messages between polls so posted continuations can run; fails
    /// after 60 seconds, and handles messages once more after done turns true.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "The window's job did not finish.");
            Application.DoEvents();
            Thread.Sleep(5);
        }
        Application.DoEvents();
    }

    /// <summary>A shown window whose start (self-update, news, resumed session) has run.</summary>
    private LauncherWindow Open(bool installed = true, LauncherSettings? settings = null, Action<string>? relaunch = null)
    {
        // Settings are read from the test folder unless a test passes its own; updated is false.
        var window = new LauncherWindow(_exe, settings ?? LauncherSettings.Load(_folder), _http, installed, updated: false);
        // By default any relaunch fails the test, so only tests that expect one pass a handler.
        window.Relaunch = relaunch ?? (exe => Assert.Fail($"Relaunched {exe}"));
        _windows.Add(window);
        window.Show();
        // Waits for a Job other than Task.CompletedTask that has finished, so a Job still holding
        // Task.CompletedTask does not count as the start having run.
        Pump(() => window.Job != Task.CompletedTask && window.Job.IsCompleted);
        return window;
    }

    private static void Click(LauncherWindow window, Widget widget)
    {
        // Activates the widget at a point 2 pixels inside its right edge, halfway down, then waits
        // for whatever job that started.
        widget.Activate(new PointF(widget.Bounds.Right - 2, widget.Bounds.Top + widget.Bounds.Height / 2));
        Pump(() => window.Job.IsCompleted);
    }

    private static void LogIn(LauncherWindow window, string username, string password)
    {
        window.Username.Text = username;
        window.Password.Text = password;
        Click(window, window.Action);
    }

    private static string Status(LauncherWindow window) => window.Progress.Status;

    /// <summary>Back at the login with no session and no remembered login.</summary>
    private void AssertForgotten(LauncherWindow window)
    {
        Assert.Equal(LauncherWindow.Screen.Login, window.Current);
        Assert.Null(window.Session);
        Assert.False(File.Exists(Path.Combine(_folder, LauncherSettings.LOGIN_FILE)));
    }

    [Fact]
    public void A_new_copy_asks_for_a_full_install_folder_and_its_own_folder_leads_to_the_login() => OnUi(() =>
    {
        var window = Open(installed: false);
        Assert.Equal(LauncherWindow.Screen.Folder, window.Current);

        window.FolderBox.Text = "Games";
        Click(window, window.Action);
        Assert.Equal("Choose a full path for the game.", Status(window));

        window.FolderBox.Text = _folder;
        Click(window, window.Action);
        Assert.Equal(LauncherWindow.Screen.Login, window.Current);
    });

    [Fact]
    public void Login_asks_for_the_terms_when_needed_and_the_session_is_resumed_on_the_next_start() => OnUi(() =>
    {
        var window = Open();
        // The stub refuses this password; the next one is accepted only after the terms.
        LogIn(window, "oldtimer", "wrong");
        Assert.Equal("Wrong account name or password.", Status(window));

        LogIn(window, "oldtimer", "before the terms");
        Assert.Equal(AccountClient.MessageFor(AccountClient.TERMS_NEEDED), Status(window));
        Assert.True(window.AcceptTerms.Visible);
        Click(window, window.AcceptTerms);
        // After the terms are accepted, pressing Action again logs in and writes the login file.
        Click(window, window.Action);
        Assert.Equal(LauncherWindow.Screen.Main, window.Current);
        Assert.True(File.Exists(Path.Combine(_folder, LauncherSettings.LOGIN_FILE)));

        // A second window resumes the session from that file without a login, and loads the patch
        // list.
        var next = Open();
        Assert.Equal(LauncherWindow.Screen.Main, next.Current);
        Assert.Equal("oldtimer", next.Session!.Username);
        Assert.NotNull(next.Manifest);
    });

    [Fact]
    public void An_ended_session_goes_back_to_the_login_and_is_forgotten() => OnUi(() =>
    {
        // The remembered login "ended" has a date a day ahead, so it is the stub that ends it, and
        // the window must return to the login and delete the file.
        LauncherSettings.Write(_folder, LauncherSettings.LOGIN_FILE, new RememberedLogin("ended", DateTimeOffset.UtcNow.AddDays(1)));
        var window = Open();
        AssertForgotten(window);
    });

    [Fact]
    public void An_account_is_created_with_an_invite_and_logs_in() => OnUi(() =>
    {
        var window = Open();
        Click(window, window.CreateLink);
        // A random name, so repeated runs against the same stub do not collide with an existing
        // account.
        var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
        window.Username.Text = name;
        window.Password.Text = "a long new password";
        // The invite is typed lowercase with spaces, as NormalizeCode accepts.
        window.Invite.Text = "wxyz 2345 6789 abcd";
        Click(window, window.AcceptTerms);
        Click(window, window.Action);
        Assert.Equal(LauncherWindow.Screen.Login, window.Current);
        Assert.Equal("Your account is ready. Log in to play.", Status(window));

        LogIn(window, name, "a long new password");
        Assert.Equal(name, window.Session!.Username);
    });

    [Fact]
    public void A_password_is_reset_with_the_one_time_code() => OnUi(() =>
    {
        var window = Open();
        Click(window, window.ResetLink);
        Assert.Equal(LauncherWindow.Screen.Reset, window.Current);
        window.Username.Text = "player1";
        window.ResetCode.Text = "RSTC-DEF2-3456-789A";
        window.NewPassword.Text = "correct horse";
        Click(window, window.Action);
        Assert.Equal("Your password is changed. Log in with the new one.", Status(window));

        Click(window, window.ResetLink);
        // A second submit on the reset screen is refused with the invalid-code message.
        Click(window, window.Action);
        Assert.Equal(AccountClient.MessageFor(AccountClient.INVALID_RESET_CODE), Status(window));
    });

    [Fact]
    public void Logout_ends_the_session_and_forgets_it() => OnUi(() =>
    {
        var window = Open();
        LogIn(window, "player1", "correct horse");
        Click(window, window.Logout);
        AssertForgotten(window);
    });

    /// <summary>The ids of the running programs whose command lines name <paramref name="folder"/>, with those lines.</summary>
    private static Dictionary<int, string> Started(string folder)
    {
        var started = new Dictionary<int, string>();
        // Reads each process's command line from /proc, where arguments are separated by NUL
        // characters; entries that aren't numbers are skipped.
        foreach (var entry in Directory.GetDirectories("/proc"))
        {
            try
            {
                var line = File.ReadAllText(Path.Combine(entry, "cmdline")).Replace('\0', ' ');
                if (int.TryParse(Path.GetFileName(entry), out var id) && line.Contains(folder)) started[id] = line;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return started;
    }

    [Fact]
    public void A_copy_installed_into_another_folder_runs_from_its_exe_alone_and_updates_itself() => OnUi(() =>
    {
        var target = Directory.CreateDirectory(Path.Combine(_folder, "elsewhere")).FullName;
        var copy = Path.Combine(target, GameInstall.LAUNCHER_EXE);
        // The copy gets one extra byte, so it differs from the published launcher and must update
        // itself.
        File.WriteAllBytes(copy, [.. File.ReadAllBytes(_exe), 0]);
        var window = Open(installed: false);
        window.FolderBox.Text = target;
        Click(window, window.Action);
        try
        {
            // Only a copy that loaded its library opens its window, swaps in the published launcher and relaunches it.
            Pump(() => Started(target).Values.Any(line => line.Contains(SelfUpdate.UPDATED_ARGUMENT)));
            Assert.Equal(File.ReadAllBytes(_exe), File.ReadAllBytes(copy));
        }
        finally
        {
            // Kills every process started from the target, ignoring ones already gone.
            foreach (var id in Started(target).Keys)
                try { Process.GetProcessById(id).Kill(); }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        }
    });

    [Fact]
    public void The_game_is_installed_with_progress_then_started_with_the_session() => OnUi(() =>
    {
        var window = Open();
        LogIn(window, "player1", "correct horse");
        Assert.Equal("INSTALL", window.Action.Text);

        Click(window, window.Action);
        Assert.Equal("PLAY", window.Action.Text);
        // The game files for the live channel now match the manifest, and progress reads full.
        Assert.True(PatchUpdater.IsInstalled(window.Manifest!, Path.Combine(_folder, "live")));
        Assert.Equal(1, window.Progress.Value);

        Click(window, window.Action);
        var started = Path.Combine(_folder, "live", "last-start.txt");
        // Waits for the file that the started game writes into live, which must contain the
        // session token.
        Pump(() => File.Exists(started));
        Assert.Contains(window.Session!.Token, File.ReadAllText(started));

        // A list that the launcher's key did not sign is refused, and the window says so.
        var unsigned = Open(settings: LauncherSettings.Load(_folder) with { ManifestPublicKey = PatchTests.KeyPair().Public });
        Assert.Contains("isn't signed", Status(unsigned));
    });

    [Fact]
    public void The_builder_channel_is_refused_to_a_player_and_kept_as_the_builders_choice() => OnUi(() =>
    {
        var window = Open();
        LogIn(window, "player1", "correct horse");
        // Switching a player to the other channel leaves no manifest and Action disabled.
        Click(window, window.Channels);
        Assert.Null(window.Manifest);
        Assert.False(window.Action.Enabled);
        Click(window, window.Logout);

        LogIn(window, "builder1", "battery staple");
        Assert.True(window.Session!.IsBuilder);
        Assert.Equal("test", window.Manifest!.Channel);
        // A new window opens with the test channel selected, index 1, so the builder's choice was
        // saved.
        Assert.Equal(1, Open().Channels.SelectedIndex);
    });

    [Fact]
    public void A_changed_launcher_is_swapped_for_the_published_one_and_relaunched() => OnUi(() =>
    {
        var published = File.ReadAllBytes(_exe);
        // Appends a byte to the local launcher so self-update sees it differs and swaps the
        // published one back.
        File.WriteAllBytes(_exe, [.. published, 0]);
        string? relaunched = null;
        Open(relaunch: exe => relaunched = exe);
        Assert.Equal(_exe, relaunched);
        Assert.Equal(published, File.ReadAllBytes(_exe));
        Assert.True(File.Exists(_exe + ".old"));
    });

    [Fact]
    public void News_and_patch_notes_are_read_and_the_placeholder_shown_when_unreachable() => OnUi(() =>
    {
        // Reads a private field of NewsView by reflection.
        static object Field(NewsView news, string name) => typeof(NewsView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(news)!;

        var window = Open();
        Click(window, window.RefreshNews);
        Assert.False((bool)Field(window.News, "_newsIsPlaceholder"));
        Assert.NotEmpty((System.Collections.IList)Field(window.News, "_noteCards"));

        // A login service address where nothing answers shows the placeholder news and the
        // network-error status.
        var away = Open(settings: LauncherSettings.Load(_folder) with { LoginService = new Uri("http://localhost:9/") });
        Assert.True((bool)Field(away.News, "_newsIsPlaceholder"));
        Assert.Equal(AccountClient.MessageFor(AccountClient.NETWORK_ERROR), Status(away));
    });

    [Fact]
    public void The_backdrop_drags_the_window_and_the_close_button_closes_it() => OnUi(() =>
    {
        var window = Open();
        // Calls the window's protected mouse handler by reflection with a left-button event at x,
        // y.
        void Mouse(string name, int x, int y) =>
            typeof(LauncherWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(window, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

        var start = window.Location;
        Mouse("OnMouseDown", 500, 60);
        Mouse("OnMouseMove", 530, 80);
        Mouse("OnMouseUp", 530, 80);
        // Dragging from (500, 60) to (530, 80) moves the window by the same 30 and 20.
        Assert.Equal(new Point(start.X + 30, start.Y + 20), window.Location);

        var close = window.CloseButton.Bounds;
        // A press and release inside the close button's bounds hide the window.
        Mouse("OnMouseDown", (int)close.X + 10, 10);
        Mouse("OnMouseUp", (int)close.X + 10, 10);
        Pump(() => !window.Visible);
    });
}
