/*
 * Tests the launcher window, ConfigGuard's handling of config.ini and the launcher's --apply-swap
 * mode, using the test folder as the game folder. config.ini is deleted before and after each
 * test, because xUnit builds a new instance for each test and disposes it afterwards. The helpers
 * use reflection to read the decrypted config text through ConfigGuard.ReadConfig and the running
 * game through _game. Window tests run on the shared UI thread and pump messages while they wait
 * for the checks, the game start and the exit handler.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using MuLauncher;
using static Helpers;

public sealed class LauncherTests : IDisposable
{
    static readonly string Config = Path.Combine(Dir, "config.ini");

    public LauncherTests() => File.Delete(Config);

    public void Dispose() => File.Delete(Config);

    /// <summary>
    /// A file that starts with this marker counts as encrypted.
    /// </summary>
    static bool IsEncrypted() => File.ReadAllText(Config).StartsWith("MXC!");

    static string ConfigText() => (string)typeof(ConfigGuard).GetMethod("ReadConfig", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Config])!;

    static Process? Game(MainForm form) => Field<Process?>(form, "_game");

    static Button StartButton(MainForm form) => form.Controls.OfType<Button>().Single();

    /// <summary>
    /// The status label is added to Controls after the two caption labels, so it is the last Label.
    /// </summary>
    static string Status(MainForm form) => form.Controls.OfType<Label>().Last().Text;

    [Fact]
    public void Window_opens_with_the_saved_settings() => OnUiThread(() =>
    {
        // Saving alone writes the encrypted form.
        ConfigGuard.SaveGameSettings(Config, "hero", 1280, 720, false);
        Assert.True(IsEncrypted());

        using var form = new MainForm();
        Assert.Equal("hero", form.Controls.OfType<TextBox>().Single().Text);
        Assert.Equal("1280 x 720", form.Controls.OfType<ComboBox>().Single().SelectedItem);
        Assert.False(form.Controls.OfType<CheckBox>().Single().Checked);
    });

    [Fact]
    public void Start_pins_the_server_while_the_game_runs_and_cleans_up_after() => OnUiThread(() =>
    {
        using var form = new MainForm();
        form.Show();
        form.Controls.OfType<TextBox>().Single().Text = "hero";
        StartButton(form).PerformClick();
        // The status text is the failure message, so a refused start shows its reason.
        Assert.True(WaitFor(() => Game(form) != null, 30), Status(form));
        var game = Game(form)!;

        // While the game runs, the raw file holds the server lines in plain text but not the user
        // name, which ReadGameSettings still recovers.
        Assert.Contains("ServerIP=game-server.example", File.ReadAllText(Config));
        Assert.Contains("ServerPort=44406", File.ReadAllText(Config));
        Assert.DoesNotContain("hero", File.ReadAllText(Config));
        Assert.Equal("hero", ConfigGuard.ReadGameSettings(Config).Username);
        // A watch round passes on a clean machine and leaves the game running.
        Assert.False(WaitFor(() => game.HasExited, 4));

        // Killing the game raises Exited, which re-enables Start and has Cleanup leave the file
        // encrypted without the server lines.
        game.Kill();
        Assert.True(WaitFor(() => StartButton(form).Enabled, 10));
        Assert.True(IsEncrypted());
        Assert.DoesNotContain("Server", ConfigText());
    });

    [Fact]
    public void A_forbidden_process_refuses_the_start_and_ends_a_running_game() => OnUiThread(() =>
    {
        using var form = new MainForm();
        form.Show();
        using (StartNamed("cheatengine-x86_64"))
        {
            // With a forbidden process already running, the start is refused before any settings
            // are saved, so no config.ini exists afterwards.
            StartButton(form).PerformClick();
            Assert.True(WaitFor(() => StartButton(form).Enabled, 30));
        }
        Assert.Contains("cheatengine", Status(form));
        Assert.Null(Game(form));
        Assert.False(File.Exists(Config));

        StartButton(form).PerformClick();
        Assert.True(WaitFor(() => Game(form) != null, 30), Status(form));
        var game = Game(form)!;
        // This time the process appears while the game runs, so a watch round must find it and
        // kill the game.
        using (StartNamed("cheatengine-x86_64"))
            Assert.True(WaitFor(() => StartButton(form).Enabled, 30));
        Assert.True(game.HasExited);
        Assert.Contains("cheatengine", Status(form));
        Assert.DoesNotContain("Server", ConfigText());
    });

    [Fact]
    public void A_missing_game_client_is_shown_and_the_server_lines_removed() => OnUiThread(() =>
    {
        var client = Path.Combine(Dir, "main.exe");
        // Moving the client away makes Process.Start throw; finally puts it back for the other
        // tests.
        File.Move(client, client + ".away");
        try
        {
            using var form = new MainForm();
            form.Show();
            StartButton(form).PerformClick();
            Assert.True(WaitFor(() => StartButton(form).Enabled, 30));
            Assert.Contains("main.exe", Status(form));
            // The failed start still goes through Cleanup.
            Assert.True(IsEncrypted());
            Assert.DoesNotContain("Server", ConfigText());
        }
        finally { File.Move(client + ".away", client); }
    });

    [Fact]
    public void Apply_swap_waits_for_the_parent_then_swaps_and_restarts()
    {
        var dir = NewDir();
        File.Copy(Path.Combine(Dir, "MuLauncher.exe"), Path.Combine(dir, "MuLauncher.exe"));
        File.WriteAllText(Path.Combine(dir, "data.txt"), "old");
        File.WriteAllText(Path.Combine(dir, "data_new.txt"), "new");
        // A new file that can't be moved, as one held locked, leaves its entry as it was.
        File.WriteAllText(Path.Combine(dir, "locked.txt"), "old");
        File.WriteAllText(Path.Combine(dir, "locked_new.txt"), "new");
        // The immutable flag keeps the new file from being renamed; the test needs chattr to
        // succeed here.
        Assert.Equal(0, Chattr("+i", Path.Combine(dir, "locked_new.txt")));
        using var parent = Process.Start("sleep", "2")!;

        try
        {
            // The arguments are the parent's id, then the files to swap; each X is replaced by
            // X_new, and the old content is kept as X.old.
            using var swap = Process.Start(Path.Combine(dir, "MuLauncher.exe"), $"--apply-swap {parent.Id} data.txt locked.txt")!;
            Assert.True(swap.WaitForExit(30000));
        }
        finally { Chattr("-i", Path.Combine(dir, "locked_new.txt")); }

        Assert.True(parent.HasExited);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "data.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "data.txt.old")));
        Assert.False(File.Exists(Path.Combine(dir, "data_new.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "locked.txt")));
        Process? restarted = null;
        // The restarted launcher is recognised by its folder in its command line.
        Assert.True(WaitFor(() => (restarted = Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains(dir))) != null, 10));
        restarted!.Kill();
    }

    static int Chattr(string flag, string path)
    {
        using var p = Process.Start("chattr", $"{flag} {path}")!;
        p.WaitForExit();
        return p.ExitCode;
    }

    static string CommandLine(Process p)
    {
        // A process that has gone or cannot be read gives an empty line.
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline"); } catch { return ""; }
    }

    [Fact]
    public void The_signature_file_adds_to_the_built_in_lists()
    {
        using (StartNamed("sigtest-proc"))
            Assert.Contains("sigtest-proc", AntiHack.FindForbiddenProcess());
        Assert.Contains("sigtest title", Field<List<string>>(typeof(AntiHack), "BlacklistTitles"));
        Assert.Contains("sigtest.dll", Field<HashSet<string>>(typeof(AntiHack), "SuspiciousDlls"));
        Assert.Contains("sigtest.sys", Field<HashSet<string>>(typeof(AntiHack), "ForbiddenDrivers"));
    }

    [Fact]
    public void Enforce_rewrites_the_server_lines_and_inserts_missing_ones_under_the_header()
    {
        // The input uses LF and has no ServerPort; the expected output uses CRLF, puts the missing
        // port line right under the header and rewrites the IP line.
        File.WriteAllText(Config, "[CONNECTION SETTINGS]\nServerIP=old.example\n[Window]\nWidth=800\n");
        ConfigGuard.Enforce(Config);
        Assert.Equal("[CONNECTION SETTINGS]\r\nServerPort=44406\r\nServerIP=game-server.example\r\n[Window]\r\nWidth=800\r\n", File.ReadAllText(Config));
    }
}
