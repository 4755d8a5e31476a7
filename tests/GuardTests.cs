/*
 * Tests the guard window and the built guard program. They cover each run mode's closing and exit
 * code, the gate result on a clean machine, with a changed game file and with a forbidden process,
 * detections driven by the config file, PNG snapshots of each state, and signatures read from the
 * encrypted file that Helpers writes. Config files go into fresh folders under the test folder,
 * with GAMEDIR and HASH replaced by the folder's name and the SHA-256 of the text "game". Window
 * tests run on the shared UI thread and reset Environment.ExitCode, which the form sets when it
 * closes.
 */
using System.Drawing;
using System.Security.Cryptography;
using SpecialGuard;
using static Helpers;

public sealed class GuardTests
{
    /// <summary>A config file with its game folder under the test folder, given relative to it.</summary>
    static string WriteConfig(string json, out string gameDir)
    {
        // A random name keeps each test's game folder apart.
        var name = Guid.NewGuid().ToString("N");
        gameDir = Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;
        var path = Path.Combine(gameDir, "guard.json");
        // GAMEDIR becomes the bare folder name, which ResolvedGameDir joins to
        // AppContext.BaseDirectory, the test folder in this process.
        File.WriteAllText(path, json.Replace("GAMEDIR", name).Replace("HASH", Sha256("game")));
        return path;
    }

    static string Sha256(string text)
    {
        using var sha = SHA256.Create();
        // Upper-case hex without dashes, so the bytes 0xAB 0x01 give "AB01".
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    /// <summary>
    /// The columns are the mode, whether a missing main.exe blocks the scan, and whether the window
    /// closes by itself: Live closes only after a pass, Test never does, and Gate does even when
    /// blocked.
    /// </summary>
    [Theory]
    [InlineData(GuardForm.RunMode.Live, false, true)]
    [InlineData(GuardForm.RunMode.Live, true, false)]
    [InlineData(GuardForm.RunMode.Test, false, false)]
    [InlineData(GuardForm.RunMode.Gate, true, true)]
    public void The_window_scans_then_closes_or_stays_by_mode(GuardForm.RunMode mode, bool blocked, bool closes) => OnUiThread(() =>
    {
        // main.exe is listed but absent from the new folder, which blocks; a null path loads the
        // defaults, which the test expects to pass.
        var config = blocked ? WriteConfig("""{"gameDir":"GAMEDIR","fileHashes":{"main.exe":"00"}}""", out _) : null;
        using var form = new GuardForm(GuardConfig.Load(config), mode);
        form.Show();
        bool closed = false;
        form.FormClosed += (_, _) => closed = true;

        // The verdict is read from the form's private fields.
        Assert.True(WaitFor(() => Field<bool>(form, "_verified") || Field<string?>(form, "_blockReason") != null, 30));
        Assert.Equal(blocked ? "Missing game file: main.exe" : null, Field<string?>(form, "_blockReason"));
        Assert.Equal(closes, WaitFor(() => closed, 3));
        form.Close();
        Assert.Equal(blocked ? 1 : 0, Environment.ExitCode);
        // ExitCode belongs to the whole process, so it is reset before the test runner can pick it
        // up.
        Environment.ExitCode = 0;
    });

    [Fact]
    public void Closing_before_the_scan_ends_gives_exit_code_1() => OnUiThread(() =>
    {
        using var form = new GuardForm(GuardConfig.Load(null), GuardForm.RunMode.Gate);
        form.Show();
        // Half a second of message pumping starts the scan, which the test expects to be still
        // running when the window closes.
        WaitFor(() => false, 0.5);
        form.Close();
        Assert.Equal(1, Environment.ExitCode);
        Environment.ExitCode = 0;
    });

    [Fact]
    public void Gate_exit_code_is_0_when_clean_and_1_on_a_forbidden_process_or_a_modified_file()
    {
        Assert.Equal(0, RunExe("SpecialGuard.exe", "--gate"));

        var config = WriteConfig("""{"gameDir":"GAMEDIR","fileHashes":{"main.exe":"HASH"}}""", out var gameDir);
        // The hash was taken of "game", so the different content counts as modified.
        File.WriteAllText(Path.Combine(gameDir, "main.exe"), "changed");
        Assert.Equal(1, RunExe("SpecialGuard.exe", $"--gate --config {config}"));

        // A running process with a forbidden name blocks the gate on its own.
        using (StartNamed("cheatengine-x86_64"))
            Assert.Equal(1, RunExe("SpecialGuard.exe", "--gate"));
    }

    [Fact]
    public async Task The_config_file_sets_the_game_folder_hashes_signatures_and_allowlist()
    {
        var config = WriteConfig("""
            {"gameDir":"GAMEDIR",
             "fileHashes":{"good.bin":"HASH","changed.bin":"HASH","gone.bin":"00"},
             "extraProcessSignatures":["sigextra"],"extraWindowSignatures":["extra window"],"allowlist":["cheatengine"]}
            """, out var gameDir);
        File.WriteAllText(Path.Combine(gameDir, "good.bin"), "game");
        File.WriteAllText(Path.Combine(gameDir, "changed.bin"), "changed");
        var cfg = GuardConfig.Load(config);
        ScanResult result;
        // The allowlist names the built-in tool, so only sigextra-proc is reported as a cheat
        // tool; good.bin matches its hash and adds nothing.
        using (StartNamed("sigextra-proc"))
        using (StartNamed("cheatengine-x86_64"))
            result = await new ScanEngine(cfg).RunAsync(new Progress<ScanUpdate>());

        var found = result.Detections.Select(d => $"{d.Category}: {d.Name}").OrderBy(s => s).ToArray();
        Assert.Equal(["Cheat tool: sigextra-proc", "Missing game file: gone.bin", "Modified game file: changed.bin"], found);
        // The title differs in case from the signature and still matches.
        Assert.NotNull(Signatures.Build(cfg).MatchWindowTitle("An Extra Window title"));
    }

    [Theory]
    [InlineData("scanning", "DodgerBlue")]
    [InlineData("blocked", "Crimson")]
    [InlineData("verified", "SeaGreen")]
    public void Render_writes_a_png_of_the_window_in_that_state(string kind, string color)
    {
        var path = Path.Combine(NewDir(), "shot.png");
        Assert.Equal(0, RunExe("SpecialGuard.exe", $"--render {path} --render-kind {kind}"));
        using var shot = new Bitmap(path);
        var wanted = Color.FromName(color).ToArgb();
        // The distinct colours found: the state's mark colour must be present, crimson only when
        // blocked, and more than 20 colours show that anti-aliased text was drawn.
        var colors = new HashSet<int>();
        for (int x = 0; x < shot.Width; x++)
            for (int y = 0; y < shot.Height; y++)
                colors.Add(shot.GetPixel(x, y).ToArgb());
        Assert.Contains(wanted, colors);
        Assert.Equal(kind == "blocked", colors.Contains(Color.Crimson.ToArgb()));
        Assert.True(colors.Count > 20, "the text is drawn");
    }

    [Fact]
    public void The_launchers_signature_file_adds_process_names_and_window_titles()
    {
        // A null path gives the defaults, so these names come only from the signature file that
        // Helpers wrote; a name containing the signature matches, and the signature itself is
        // returned.
        var sigs = Signatures.Build(GuardConfig.Load(null));
        Assert.Equal("sigtest-proc", sigs.MatchProcessName("my-sigtest-proc"));
        Assert.Equal("sigtest title", sigs.MatchWindowTitle("A SIGTEST TITLE here"));
    }
}
