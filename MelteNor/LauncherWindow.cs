/*
 * The launcher's one frameless window. It owns the Theme, lays the widgets out on a 960x600
 * backdrop, routes the mouse to them, ticks their animations from a timer, and runs the patcher's
 * jobs: the launcher's own update, the install folder, the account screens, the game's install,
 * update and start, and the news. Every job runs through Run, which shows its errors rather than
 * throwing them; Job is the one in flight.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evvino.Patcher;
using MelteNor.Ui;

namespace MelteNor;

/// <summary>
/// The only real child controls are the TextBoxes added in the constructor; every other widget is
/// drawn in OnPaint, ticked in Frame and hit-tested in the mouse handlers. A new widget therefore
/// has to be added to Widgets, or handled like News and Progress, before it paints or responds.
/// </summary>
internal sealed class LauncherWindow : Form
{
    /// <summary>Which inputs and buttons the lower part of the window shows.</summary>
    internal enum Screen { Folder, Login, Create, Reset, Main }

    /// <summary>
    /// All layout in PlaceWidgets is absolute pixels inside this fixed client size. A 16 ms timer
    /// interval gives about 62 frames a second.
    /// </summary>
    private const int WIDTH = 960, HEIGHT = 600, FRAME_MS = 16;
    /// <summary>
    /// Both paths are relative to the public source that LoadNewsAsync reads, so the news loads
    /// without a session.
    /// </summary>
    private const string NEWS_FILE = "news.txt", NOTES_FILE = "patch-notes.json";
    private const string NO_NEWS = "No news could be read. Try the refresh button in a moment.";

    /// <summary>
    /// _folder holds the three launcher files and one subfolder per channel (see ChannelFolder).
    /// </summary>
    private readonly string _exe, _folder;
    private readonly LauncherSettings _settings;
    private readonly HttpClient _http;
    private readonly AccountClient _account;
    /// <summary>
    /// Passed on to SelfUpdate.CheckAsync. Program sets it when this copy was started with
    /// SelfUpdate.UPDATED_ARGUMENT.
    /// </summary>
    private readonly bool _updated;
    private readonly Theme _theme = new();
    /// <summary>
    /// A Forms timer raises Tick on the UI thread, so Frame can touch widgets directly. It starts
    /// in OnShown and is disposed in Dispose.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = FRAME_MS };
    /// <summary>
    /// Restarted every frame, so each Tick receives the seconds since the previous frame.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Each screen's inputs in left-to-right order; the index is the column in PlaceWidgets.
    /// Username appears under three screens and Password under two, so one TextBox, and its text,
    /// is shared between them.
    /// </summary>
    private readonly Dictionary<Screen, TextBox[]> _boxes = new();
    /// <summary>
    /// Client point where the left button went down on the backdrop; non-null only while the window
    /// is being dragged.
    /// </summary>
    private Point? _drag;
    /// <summary>
    /// Widget under the pointer at mouse down; OnMouseUp activates it only if the release is still
    /// over it.
    /// </summary>
    private Widget? _pressed;

    internal readonly WindowButton MinimiseButton = new(close: false), CloseButton = new(close: true);
    internal readonly TextLink Browse = new("Browse…", t => t.Small), CreateLink = new("Create account", t => t.Small),
        ResetLink = new("Forgot password", t => t.Small), Back = new("Back", t => t.Small), Logout = new("Log out", t => t.Small),
        Terms = new("Terms", t => t.Small), Privacy = new("Privacy", t => t.Small);
    internal readonly CheckToggle AcceptTerms = new("I agree to the Terms and the Privacy notice");
    /// <summary>
    /// The single main button. Its job is picked from Current on each click (see Wire), and its
    /// text is set by Show, CheckGameAsync and PlayAsync.
    /// </summary>
    internal readonly ActionButton Action = new("INSTALL", large: true);
    internal readonly ChoiceBar Channels;
    internal readonly RefreshButton RefreshNews = new("Reload the news");
    internal readonly NewsView News = new();
    internal readonly ProgressView Progress = new();
    internal readonly TextBox FolderBox = Box("Install folder"), Username = Box("Account name"), Password = Box("Password", true),
        Invite = Box("Invite code"), ResetCode = Box("Reset code"), NewPassword = Box("New password", true);

    /// <summary>
    /// Changed only by Show.
    /// </summary>
    internal Screen Current { get; private set; }
    /// <summary>
    /// Set only by SignedIn and cleared by Forget. Show(Screen.Main) is reached only through
    /// SignedIn, so the Main-screen jobs read it with !.
    /// </summary>
    internal LauncherSession? Session { get; private set; }
    /// <summary>
    /// Newest manifest of the chosen channel. It is null while a check runs and after Forget;
    /// PlayAsync then checks again instead of playing.
    /// </summary>
    internal PatchManifest? Manifest { get; private set; }
    /// <summary>
    /// Task of the job started most recently; Run does not wait for an earlier one to finish.
    /// </summary>
    internal Task Job { get; private set; } = Task.CompletedTask;

    /// <summary>Starts the swapped-in launcher and ends this one.</summary>
    internal Action<string> Relaunch { get; set; } = Program.Relaunch;

    /// <summary>
    /// Rebuilt by every CheckGameAsync, bound to that channel and its download token, and used by
    /// PlayAsync.
    /// </summary>
    private PatchUpdater? _updater;
    /// <summary>
    /// Chooses the first screen and whether a remembered login is resumed. InstallHereAsync sets it
    /// when the install keeps this exe.
    /// </summary>
    private bool _installed;

    /// <summary>
    /// Channels must exist before PlaceWidgets and Wire use it. The timer is hooked here but only
    /// starts in OnShown.
    /// </summary>
    public LauncherWindow(string exe, LauncherSettings settings, HttpClient http, bool installed, bool updated)
    {
        _exe = exe;
        _folder = Path.GetDirectoryName(exe)!;
        _settings = settings;
        _http = http;
        _account = new AccountClient(http, settings.LoginService);
        _installed = installed;
        _updated = updated;

        Text = "MelteNor";
        Icon = _theme.Icon;
        // With no title bar, the window supplies its own minimise and close buttons and moves by
        // dragging the backdrop (OnMouseDown).
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(WIDTH, HEIGHT);
        BackColor = Color.Black;
        // Frame invalidates the whole form about every 16 ms; double buffering keeps those
        // repaints from flickering.
        DoubleBuffered = true;

        Channels = new ChoiceBar(settings.Channels);
        var chosen = LauncherSettings.Read<LauncherChoices>(_folder, LauncherSettings.CHOICES_FILE)?.Channel;
        // A missing file gives null, an empty string, then IndexOf -1; so does a saved name no
        // longer listed. Either way Math.Max picks the first channel. Example: channels [live,
        // test] with "beta" saved gives -1, then 0, so "live". Wire runs afterwards, so this first
        // choice neither rewrites the file nor starts a check.
        Channels.SelectedIndex = Math.Max(0, settings.Channels.ToList().IndexOf(chosen ?? string.Empty));
        FolderBox.Text = _folder;

        _boxes[Screen.Folder] = [FolderBox];
        _boxes[Screen.Login] = [Username, Password];
        _boxes[Screen.Create] = [Username, Password, Invite];
        _boxes[Screen.Reset] = [Username, ResetCode, NewPassword];
        _boxes[Screen.Main] = [];
        // Distinct adds each shared box only once.
        foreach (var box in _boxes.Values.SelectMany(b => b).Distinct()) Controls.Add(box);

        PlaceWidgets();
        Wire();
        _timer.Tick += (_, _) => Frame();
    }

    /// <summary>An input, with its caption in Tag for OnPaint to draw above it.</summary>
    private static TextBox Box(string caption, bool secret = false) => new()
    {
        Tag = caption, BackColor = Theme.FIELD, ForeColor = Theme.TEXT, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret, Visible = false,
    };

    /// <summary>
    /// Array order is the drawing order, so later widgets paint over earlier ones, and WidgetAt
    /// takes the last hit so the topmost wins. Hidden widgets are left out of painting, ticking and
    /// hit-testing.
    /// </summary>
    private IEnumerable<Widget> Widgets => new Widget[] { MinimiseButton, CloseButton, Channels, RefreshNews, Browse, CreateLink, ResetLink, Back, Logout, Terms, Privacy, AcceptTerms, Action }
        .Where(w => w.Visible);

    /// <summary>
    /// Math.Max treats an unselected bar (-1) as the first channel.
    /// </summary>
    private string Channel => _settings.Channels[Math.Max(0, Channels.SelectedIndex)];
    /// <summary>
    /// Each channel installs into a subfolder of the launcher's folder named after it, e.g.
    /// &lt;launcher folder&gt;/live.
    /// </summary>
    private string ChannelFolder => Path.Combine(_folder, Channel);

    private void PlaceWidgets()
    {
        // The 46x30 window buttons sit flush top-right: minimise at x 868, close at x 914.
        MinimiseButton.Bounds = new RectangleF(WIDTH - 92, 0, 46, 30);
        CloseButton.Bounds = new RectangleF(WIDTH - 46, 0, 46, 30);
        Channels.Place(_theme, 220, 24, 28);
        News.Layout(new RectangleF(40, 86, WIDTH - 80, 290), _theme);
        News.PanelArea = new RectangleF(40, 86, WIDTH - 80, 330);
        News.HeaderReserve = 32;
        RefreshNews.Bounds = new RectangleF(WIDTH - 64, 82, 24, 24);
        Progress.Bounds = new RectangleF(40, 530, 600, 50);
        Action.Bounds = new RectangleF(WIDTH - 280, 490, 240, 70);

        // Box i of every screen goes at x = 40 + 200·i, 186 wide. The folder box is 420 wide,
        // ending at 460 before Browse at 470. Because a shared box has the same index on every
        // screen, it gets one position. Example: Reset puts Username at 40, ResetCode at 240 and
        // NewPassword at 440.
        for (var i = 0; i < 3; i++)
            foreach (var boxes in _boxes.Values.Where(b => b.Length > i))
                boxes[i].SetBounds(40 + i * 200, 430, i == 0 && boxes == _boxes[Screen.Folder] ? 420 : 186, 24);
        Browse.Place(_theme, 470, 434);
        AcceptTerms.Place(_theme, 40, 470);
        Terms.Place(_theme, 40, 494);
        Privacy.Place(_theme, 90, 494);
        // Placed after the two Login boxes (ending at 426), the only screen that shows these
        // links; Back at 640 clears the three-box screens, which end at 626.
        CreateLink.Place(_theme, 440, 434);
        ResetLink.Place(_theme, 550, 434);
        Back.Place(_theme, 640, 434);
        Logout.Place(_theme, WIDTH - 40, 450, fromRight: true);
    }

    private void Wire()
    {
        MinimiseButton.Click += (_, _) => WindowState = FormWindowState.Minimized;
        CloseButton.Click += (_, _) => Close();
        Browse.Click += (_, _) => PickFolder();
        CreateLink.Click += (_, _) => Show(Screen.Create);
        ResetLink.Click += (_, _) => Show(Screen.Reset);
        Back.Click += (_, _) => Show(Screen.Login);
        Terms.Click += (_, _) => Open(AccountClient.TERMS_PAGE);
        Privacy.Click += (_, _) => Open(AccountClient.PRIVACY_PAGE);
        RefreshNews.Click += (_, _) => Run(LoadNewsAsync);
        Logout.Click += (_, _) => Run(LogoutAsync);
        // The switch is evaluated at each click, so the job follows whatever screen is current
        // then.
        Action.Click += (_, _) => Run(Current switch
        {
            Screen.Folder => InstallHereAsync,
            Screen.Login => LoginAsync,
            Screen.Create => CreateAsync,
            Screen.Reset => ResetAsync,
            _ => PlayAsync,
        });
        Channels.SelectedIndexChanged += (_, _) =>
        {
            // Saved at once, so the next start reopens this channel.
            LauncherSettings.Write(_folder, LauncherSettings.CHOICES_FILE, new LauncherChoices(Channel));
            // A new check clears Manifest and disables Action until the new channel's build is
            // known.
            if (Current == Screen.Main) Run(CheckGameAsync);
        };
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _timer.Start();
        // The first screen shows before StartAsync, so the inputs are on screen while the
        // self-update and news load.
        Show(_installed ? Screen.Login : Screen.Folder);
        Run(StartAsync);
    }

    /// <summary>The launcher's own update first, then the news, then the remembered session.</summary>
    private async Task StartAsync()
    {
        // Wrapped in its own RunAsync so a failed self-update only shows a message and the news
        // and resume still run. Failures in the later steps reach the outer Run instead.
        await RunAsync(SelfUpdateAsync);
        await LoadNewsAsync();
        // Read returns null when the file is missing or unreadable, so the user just stays on the
        // login screen.
        if (_installed && LauncherSettings.Read<RememberedLogin>(_folder, LauncherSettings.LOGIN_FILE) is { } remembered)
        {
            Status("Resuming your session…");
            // If resuming fails, the outer RunAsync shows the message. It calls Forget, which
            // deletes the remembered file, only when the exception reports the session ended.
            SignedIn(await _account.ResumeAsync(remembered.Token, remembered.ExpiresAt, CancellationToken.None));
            // Runs after SignedIn because it needs Session.
            await CheckGameAsync();
        }
    }

    #region Jobs

    private async Task SelfUpdateAsync()
    {
        var updater = new PatchUpdater(SelfUpdate.PublicSource(_http, _account), _settings.Key);
        // Lowercase hex SHA-256 of the running exe, given to SelfUpdate.CheckAsync with _updated;
        // a null result means nothing to install.
        var running = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_exe)));
        if (await SelfUpdate.CheckAsync(updater, running, _updated, CancellationToken.None) is not { } launcher) return;

        Status("Updating the launcher…");
        // Downloaded beside the exe first, so a failed download leaves the running launcher
        // untouched.
        await updater.UpdateFileAsync(launcher, _exe + ".update", _exe, CancellationToken.None);
        // A running exe can be renamed but not overwritten.
        File.Move(_exe, _exe + ".old", overwrite: true);
        // Only after the old exe is moved aside; File.Move without overwrite throws when the
        // destination already exists.
        File.Move(_exe + ".update", _exe);
        // By default Program.Relaunch starts the new exe with UPDATED_ARGUMENT and exits this
        // process.
        Relaunch(_exe);
    }

    private async Task LoadNewsAsync()
    {
        // Reset in finally, so the refresh button never stays busy after an unexpected exception.
        RefreshNews.Busy = true;
        try
        {
            var source = SelfUpdate.PublicSource(_http, _account);
            // News and patch notes are caught separately, so one failing download doesn't blank
            // the other. Exceptions of other types still reach Run.
            try { News.SetText(Encoding.UTF8.GetString(await source.GetAsync(NEWS_FILE, CancellationToken.None)), _theme); }
            catch (Exception e) when (e is HttpRequestException or IOException) { News.SetText(NO_NEWS, _theme, placeholder: true); }

            // A body of JSON null deserializes to null and is shown as no notes.
            try { News.SetPatchNotes(JsonSerializer.Deserialize<List<PatchNotesDay>>(await source.GetAsync(NOTES_FILE, CancellationToken.None), LauncherSettings.JSON) ?? [], _theme); }
            catch (Exception e) when (e is HttpRequestException or IOException or JsonException) { News.SetPatchNotes([], _theme); }
        }
        finally { RefreshNews.Busy = false; }
    }

    /// <summary>
    /// Synchronous, returning a completed task so it fits Run.
    /// </summary>
    private Task InstallHereAsync()
    {
        var target = GameInstall.TargetFor(FolderBox.Text, _folder, _settings.Channels);
        // TargetFor gives null for a path it can't use; either problem stops here with only a
        // status line.
        var problem = target is null ? "Choose a full path for the game." : GameInstall.ProblemWith(target, GameInstall.SPACE_NEEDED);
        if (problem is not null) { Status(problem); return Task.CompletedTask; }

        var launcher = GameInstall.Prepare(_exe, _folder, target!);
        // When the prepared launcher is this exe, the install folder is the current one and login
        // continues here. Otherwise the copy is started with no argument and this window closes,
        // which ends Application.Run.
        if (GameInstall.SamePath(launcher, _exe))
        {
            _installed = true;
            Show(Screen.Login);
        }
        else
        {
            Program.Run(launcher, string.Empty);
            Close();
        }
        return Task.CompletedTask;
    }

    private async Task LoginAsync()
    {
        Status("Logging in…");
        try { SignedIn(await _account.LoginAsync(Username.Text, Password.Text, AcceptTerms.Checked, CancellationToken.None)); }
        catch (AccountException e) when (e.TermsNeeded)
        {
            // Show hides these three everywhere except Create, so they appear on the login screen
            // only after this error. Rethrowing lets RunAsync show the message; the user ticks the
            // box and logs in again.
            AcceptTerms.Visible = Terms.Visible = Privacy.Visible = true;
            throw;
        }
        // Written only after a successful login, as JSON despite the .dat name.
        LauncherSettings.Write(_folder, LauncherSettings.LOGIN_FILE, new RememberedLogin(Session!.Token, Session.ExpiresAt));
        await CheckGameAsync();
    }

    private async Task CreateAsync()
    {
        await _account.CreateAccountAsync(Username.Text, Password.Text, Invite.Text, AcceptTerms.Checked, CancellationToken.None);
        Show(Screen.Login);
        Status("Your account is ready. Log in to play.");
    }

    private async Task ResetAsync()
    {
        await _account.ResetPasswordAsync(Username.Text, ResetCode.Text, NewPassword.Text, CancellationToken.None);
        // Password is shared with the Login screen but hidden on Reset, so the old password would
        // otherwise still be in the login form.
        Password.Text = string.Empty;
        Show(Screen.Login);
        Status("Your password is changed. Log in with the new one.");
    }

    private async Task LogoutAsync()
    {
        // Captured before Forget nulls Session. The local state is dropped first, so the user is
        // logged out here even if the server call fails.
        var session = Session!;
        Forget();
        await _account.LogoutAsync(session, CancellationToken.None);
    }

    /// <summary>Fetches the chosen channel's newest build and sets the button to what it needs.</summary>
    private async Task CheckGameAsync()
    {
        // Cleared first, so a check that fails partway leaves no manifest from the previous
        // channel.
        Manifest = null;
        Action.Enabled = false;
        Status($"Checking {Channel}…");
        var token = await _account.PatchTokenAsync(Session!, Channel, CancellationToken.None);
        _updater = new PatchUpdater(new HttpPatchSource(_http, _account.ChannelUri(Channel), token), _settings.Key);
        Manifest = await _updater.LatestAsync(CancellationToken.None);
        var current = PatchUpdater.IsInstalled(Manifest, ChannelFolder);
        // Example: a folder present but not matching the manifest gives UPDATE; no folder at all
        // gives INSTALL.
        Action.Text = current ? "PLAY" : Directory.Exists(ChannelFolder) ? "UPDATE" : "INSTALL";
        Action.Enabled = Action.Pulsing = true;
        Status(current ? $"{Channel} {Manifest.Version} is ready." : $"{Channel} {Manifest.Version} is available.");
    }

    private async Task PlayAsync()
    {
        // Without a manifest or updater, the click runs a check instead of playing.
        if (Manifest is null || _updater is null) { await CheckGameAsync(); return; }
        if (PatchUpdater.IsInstalled(Manifest, ChannelFolder))
        {
            // NotInstalled means the manifest's Launch file is missing from the channel folder.
            if (Launcher.Start(ChannelFolder, Manifest, Session!) == StartKind.NotInstalled)
                Status("The game's files are missing. Update it again.");
            else
                Status($"{Channel} started. Have fun.");
            return;
        }

        // The space needed is worked out for this manifest against what the channel folder already
        // holds.
        if (GameInstall.ProblemWith(ChannelFolder, GameInstall.SpaceNeeded(Manifest, ChannelFolder)) is { } problem) { Status(problem); return; }
        // Disabled during the update so a second click can't start another one.
        Action.Enabled = Action.Pulsing = false;
        Progress.Busy = true;
        // Progress<T> is created here on the UI thread, so Report runs back on that thread.
        await _updater.UpdateAsync(Manifest, ChannelFolder, new Progress<PatchProgress>(Report), CancellationToken.None);
        // Skipped when the update throws; RunAsync's finally clears Busy, and the button stays
        // disabled.
        Progress.Busy = false;
        Action.Text = "PLAY";
        Action.Enabled = Action.Pulsing = true;
        News.OpenNewest(_theme);
    }

    /// <summary>
    /// Sizes are shown in MiB: 1048576 is 2^20 bytes.
    /// </summary>
    private void Report(PatchProgress progress)
    {
        Progress.ShowBar = true;
        // A Total of 0 shows a full bar instead of dividing by zero. Example: Done 5242880 of
        // Total 20971520 gives 0.25 and "5.0 / 20.0 MB".
        Progress.Value = progress.Total == 0 ? 1 : (float)progress.Done / progress.Total;
        (Progress.Status, Progress.Detail) = progress.Phase switch
        {
            PatchPhase.Checking => ("Checking files…", $"{progress.Done} / {progress.Total} files"),
            PatchPhase.Downloading => ("Downloading…", $"{progress.Done / 1048576.0:0.0} / {progress.Total / 1048576.0:0.0} MB"),
            PatchPhase.Installing => ("Installing…", $"{progress.Done / 1048576.0:0.0} / {progress.Total / 1048576.0:0.0} MB"),
            _ => ($"{Channel} {Manifest?.Version} is ready.", string.Empty),
        };
    }

    /// <summary>Runs a job, showing its failure as a sentence; an ended session goes back to the login.</summary>
    internal void Run(Func<Task> job) => Job = RunAsync(job);

    /// <summary>
    /// Exceptions of types not caught below end up in the task that Run stores in Job. The finally
    /// clears Progress.Busy after every job.
    /// </summary>
    private async Task RunAsync(Func<Task> job)
    {
        try { await job(); }
        catch (AccountException e)
        {
            // An ended session also drops the local session and the remembered login.
            if (e.SessionEnded) Forget();
            Status(e.Message);
        }
        catch (HttpRequestException) { Status(AccountClient.MessageFor(AccountClient.NETWORK_ERROR)); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException) { Status(e.Message); }
        finally { Progress.Busy = false; }
    }

    #endregion

    private void SignedIn(LauncherSession session)
    {
        // Set before Show, so the next paint draws "Playing as" and picks the backdrop from
        // IsBuilder.
        Session = session;
        Show(Screen.Main);
    }

    /// <summary>Drops the session and the remembered login, back to the login screen.</summary>
    private void Forget()
    {
        Session = null;
        Manifest = null;
        // File.Delete does not throw when the file is already gone.
        File.Delete(Path.Combine(_folder, LauncherSettings.LOGIN_FILE));
        Show(Screen.Login);
    }

    internal void Show(Screen screen)
    {
        Current = screen;
        // All boxes are hidden first, then the current screen's are shown, because shared boxes
        // belong to several screens; their text stays as it was.
        foreach (var box in _boxes.Values.SelectMany(b => b)) box.Visible = false;
        foreach (var box in _boxes[screen]) box.Visible = true;
        Browse.Visible = screen == Screen.Folder;
        CreateLink.Visible = ResetLink.Visible = screen == Screen.Login;
        Back.Visible = screen is Screen.Create or Screen.Reset;
        AcceptTerms.Visible = Terms.Visible = Privacy.Visible = screen == Screen.Create;
        Logout.Visible = Channels.Visible = screen == Screen.Main;
        Action.Text = screen switch { Screen.Folder => "INSTALL", Screen.Login => "LOG IN", Screen.Create => "CREATE", Screen.Reset => "RESET", _ => "PLAY" };
        // Main starts disabled; CheckGameAsync enables it once a build is known.
        Action.Enabled = screen != Screen.Main;
        Action.Pulsing = false;
        Status(string.Empty);
        Invalidate();
    }

    private void Status(string text)
    {
        Progress.Status = text;
        Progress.Detail = string.Empty;
        // A plain message hides the bar; Report turns it back on.
        Progress.ShowBar = false;
    }

    private void PickFolder()
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = FolderBox.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) FolderBox.Text = dialog.SelectedPath;
        // Previews the target even when the dialog was cancelled, from whatever the box holds.
        if (GameInstall.TargetFor(FolderBox.Text, _folder, _settings.Channels) is { } target)
            Status($"The game goes into {target}");
    }

    private void Open(Uri page)
    {
        // If the system cannot open the address, the status asks the user to open it by hand.
        try { Process.Start(page.AbsoluteUri)?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException) { Status($"Open {page} in your browser."); }
    }

    #region Frame and mouse

    private void Frame()
    {
        // Real elapsed time drives the animations, so a late tick of 40 ms passes 0.04. The first
        // frame measures from construction, when the clock started.
        var seconds = (float)_clock.Elapsed.TotalSeconds;
        _clock.Restart();
        foreach (var widget in Widgets) widget.Tick(seconds);
        News.Tick(seconds);
        Progress.Tick(seconds);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Either image may be null; nothing is drawn then, and the black BackColor shows.
        if ((Session?.IsBuilder == true ? _theme.BuilderBackdrop : _theme.Backdrop) is { } backdrop)
            g.DrawImage(backdrop, ClientRectangle);
        if (_theme.Logo is { } logo) g.DrawImage(logo, 24, 16, logo.Width, logo.Height);
        if (Session is not null)
        {
            using var ink = new SolidBrush(Theme.TEXT);
            g.DrawString($"Playing as {Session.Username}", _theme.BodyStrong, ink, 40, 440);
        }

        // Captions come from each visible box's Tag and are drawn 18 px above it.
        using (var caption = new SolidBrush(Theme.TEXT_DIM))
            foreach (var box in _boxes[Current])
                g.DrawString((string)box.Tag, _theme.Small, caption, box.Left, box.Top - 18);

        // Drawn before the widgets, so the widgets paint on top.
        News.Paint(g, _theme);
        Progress.Paint(g, _theme);
        foreach (var widget in Widgets) widget.Paint(g, _theme);
    }

    /// <summary>
    /// Only usable widgets count, and the last in Widgets wins.
    /// </summary>
    private Widget? WidgetAt(PointF point) => Widgets.LastOrDefault(w => w.Usable && w.Bounds.Contains(point));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_drag is { } grab)
        {
            // The window follows the pointer so the grab point stays under it. Example: grabbed at
            // (100,10), a move to (105,12) shifts the window by (5,2).
            Location = new Point(Location.X + e.X - grab.X, Location.Y + e.Y - grab.Y);
            return;
        }
        var hit = WidgetAt(e.Location);
        // Exactly one widget, the one hit, is hovered; all others are cleared.
        foreach (var widget in Widgets) widget.Hovered = widget == hit;
        hit?.MouseMove(e.Location);
        News.MouseMove(e.Location);
        Cursor = hit is not null || News.IsClickable(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        foreach (var widget in Widgets) widget.Hovered = false;
        News.MouseLeave();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _pressed = WidgetAt(e.Location);
        // A widget waits for the release, while a news click acts at once.
        if (_pressed is not null) _pressed.Pressed = true;
        else if (News.IsClickable(e.Location)) News.Click(e.Location, _theme);
        // Anywhere else is the backdrop, which moves the window.
        else _drag = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any release ends a drag, whatever was pressed.
        _drag = null;
        if (_pressed is not { } pressed) return;
        pressed.Pressed = false;
        _pressed = null;
        // A release outside the widget, or on one that became unusable, cancels the click.
        if (pressed.Usable && pressed.Bounds.Contains(e.Location)) pressed.Activate(e.Location);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        News.Wheel(e.Location, e.Delta);
    }

    #endregion

    /// <summary>
    /// _http belongs to Program.Main, which disposes it, so only the timer and theme are disposed
    /// here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _theme.Dispose();
        }
        base.Dispose(disposing);
    }
}
