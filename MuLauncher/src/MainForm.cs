/*
 * Loads the settings saved in config.ini into the form and, on Start, runs the launcher checks on
 * a worker thread, saves the chosen settings, calls ConfigGuard.Enforce and starts main.exe. While
 * the game runs, a three-second timer repeats module, memory-writer and launcher checks against
 * it, and the first hit kills the game. GameExited handles both a real exit and a failed start: it
 * stops the timer, clears _game, calls ConfigGuard.Cleanup and shows the stored reason. The
 * handlers that share _game, _stopReason and _watching all run on the window's thread.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MuLauncher;

/// <summary>
/// The launcher window. It shows the game settings saved in config.ini and starts main.exe from the
/// game folder behind AntiHack's checks, which keep watching while the game runs.
/// </summary>
public sealed class MainForm : Form
{
    private static readonly string[] Resolutions = ["800 x 600", "1024 x 768", "1280 x 720", "1366 x 768", "1600 x 900", "1920 x 1080"];

    /// <summary>
    /// config.ini and main.exe are both looked up in the launcher's own folder.
    /// </summary>
    private readonly string _gameDir = AppContext.BaseDirectory;
    private readonly string _configPath;
    private readonly TextBox _username = new() { Location = new Point(110, 15), Width = 200 };
    private readonly ComboBox _resolution = new() { Location = new Point(110, 45), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _windowed = new() { Location = new Point(110, 75), Text = "Windowed" };
    private readonly Button _start = new() { Location = new Point(110, 105), Text = "Start" };
    private readonly Label _status = new() { Location = new Point(10, 140), Size = new Size(320, 40) };
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 3000 };
    private Process? _game;
    /// <summary>
    /// Set just before the game is killed or fails to start, so GameExited shows it instead of
    /// "Game closed."; GameExited then clears it.
    /// </summary>
    private string? _stopReason;
    /// <summary>
    /// A scan can outlast the 3000 ms interval, and the timer keeps ticking while a round is
    /// awaited, so this flag keeps rounds from overlapping.
    /// </summary>
    private bool _watching;

    public MainForm()
    {
        Text = "MuLauncher";
        ClientSize = new Size(340, 190);
        _configPath = Path.Combine(_gameDir, "config.ini");

        var settings = ConfigGuard.ReadGameSettings(_configPath);
        // The text uses the same "W x H" form as the list entries, so 1280 and 720 give "1280 x
        // 720".
        var saved = $"{settings.Width} x {settings.Height}";
        _username.Text = settings.Username;
        _resolution.Items.AddRange(Resolutions);
        // A saved size outside the list, such as "1440 x 900", is appended so that the selection
        // below finds it; in a DropDownList a value that is not among the items would leave
        // nothing selected.
        if (!_resolution.Items.Contains(saved)) _resolution.Items.Add(saved);
        _resolution.SelectedItem = saved;
        _windowed.Checked = settings.Windowed;

        Controls.AddRange(
        [
            new Label { Location = new Point(10, 18), Text = "User name", AutoSize = true },
            new Label { Location = new Point(10, 48), Text = "Resolution", AutoSize = true },
            _username, _resolution, _windowed, _start, _status,
        ]);
        _start.Click += StartClicked;
        _watch.Tick += WatchTick;
    }

    /// <summary>The checks that guard the launcher itself; the first hit is returned.</summary>
    private static string? FindLauncherThreat()
    {
        // The debugger test comes first; after it, ?? returns the first non-null result in the
        // order process, driver, speed hack, and null when all of them pass.
        if (AntiHack.IsLauncherDebugged()) return "Debugger attached to the launcher.";
        return AntiHack.FindForbiddenProcess()
            ?? AntiHack.FindForbiddenDriver()
            ?? (AntiHack.IsSpeedHackSuspected() ? "Speed hack suspected." : null);
    }

    private async void StartClicked(object? sender, EventArgs e)
    {
        _start.Enabled = false;
        _status.Text = "Checking...";
        // Start stays disabled while the checks run on the thread pool, so a second click cannot
        // start a second game; the await resumes on the window's thread.
        var threat = await Task.Run(FindLauncherThreat);
        if (threat != null)
        {
            _status.Text = threat;
            _start.Enabled = true;
            return;
        }

        // "1280 x 720".Split('x') gives "1280 " and " 720"; int.Parse accepts the surrounding
        // spaces.
        var size = ((string)_resolution.SelectedItem).Split('x');
        ConfigGuard.SaveGameSettings(_configPath, _username.Text, int.Parse(size[0]), int.Parse(size[1]), _windowed.Checked);
        ConfigGuard.Enforce(_configPath);
        try
        {
            _game = Process.Start(new ProcessStartInfo(Path.Combine(_gameDir, "main.exe")) { WorkingDirectory = _gameDir });
        }
        catch (Exception ex)
        {
            _stopReason = $"Cannot start main.exe: {ex.Message}";
            // A failed start reuses the exit path, so Start is enabled again and Cleanup runs on
            // the config that Enforce just changed.
            GameExited(this, EventArgs.Empty);
            return;
        }
        // SynchronizingObject makes Exited run on the form's thread.
        _game.SynchronizingObject = this;
        _game.Exited += GameExited;
        _game.EnableRaisingEvents = true;
        _status.Text = "Game running.";
        _watch.Start();
    }

    private async void WatchTick(object? sender, EventArgs e)
    {
        // The game is copied into a local, so the checks and the kill below act on the process
        // this round began with.
        if (_watching || _game is not { } game) return;
        _watching = true;
        int self = Process.GetCurrentProcess().Id;
        // First non-null wins: a suspicious module, then the first unsigned foreign module, then a
        // process opening the game for writing, then the launcher checks.
        var threat = await Task.Run(() =>
            AntiHack.FindSuspiciousModule(game)
            ?? AntiHack.ScanForeignModules(game).Where(m => !m.Signed).Select(m => $"Unsigned module: {m.Path}").FirstOrDefault()
            ?? AntiHack.FindMemoryWriteOpener(game, self, self)
            ?? FindLauncherThreat());
        _watching = false;
        // If the game ended during the scan, _game is null or another process, so the result is
        // dropped.
        if (threat == null || game != _game) return;
        _stopReason = threat;
        // Kill failures, such as a game that has already exited, are ignored; Exited does the
        // cleanup and shows _stopReason.
        try { game.Kill(); } catch { }
    }

    private void GameExited(object? sender, EventArgs e)
    {
        // A watch round still running when the game exits is dropped by its game != _game test.
        _watch.Stop();
        _game = null;
        ConfigGuard.Cleanup(_configPath);
        _status.Text = _stopReason ?? "Game closed.";
        _stopReason = null;
        _start.Enabled = true;
    }
}
