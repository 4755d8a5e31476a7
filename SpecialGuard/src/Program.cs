/*
 * Parses command-line switches, loads the configuration, and runs the guard window in Live, Test
 * or Gate mode. With --render and a path, it instead draws the window off-screen in a chosen
 * preview state and saves it as a PNG without showing it. Switches are matched case-insensitively,
 * later ones override earlier ones, and unknown ones are ignored.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace SpecialGuard;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        string? configPath = null;
        string? renderPath = null;
        string renderKind = "scanning";
        GuardForm.RunMode mode = GuardForm.RunMode.Live;
        // A value-taking switch with nothing after it is skipped; --render without a path still
        // selects Preview mode but falls through to running the window.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--test": mode = GuardForm.RunMode.Test; break;
                case "--gate": mode = GuardForm.RunMode.Gate; break;
                case "--config": if (i + 1 < args.Length) configPath = args[++i]; break;
                case "--render": mode = GuardForm.RunMode.Preview; if (i + 1 < args.Length) renderPath = args[++i]; break;
                case "--render-kind": if (i + 1 < args.Length) renderKind = args[++i].ToLowerInvariant(); break;
            }
        }

        var cfg = GuardConfig.Load(configPath);

        if (mode == GuardForm.RunMode.Preview && renderPath != null)
        {
            RenderPreview(cfg, renderKind, renderPath);
            return;
        }

        Application.Run(new GuardForm(cfg, mode));
    }

    // Render-only helper for visual verification: produces PNG snapshots
    // of each state without needing to interact with the window.
    private static void RenderPreview(GuardConfig cfg, string kind, string path)
    {
        using var form = new GuardForm(cfg, GuardForm.RunMode.Preview);
        // The window handle must exist before DrawToBitmap can paint the form and its controls.
        form.CreateControl();
        _ = form.Handle; // ensure created

        int n = ScanEngine.CheckLabels.Length;
        var states = Enumerable.Repeat(CheckState.Pending, n).ToArray();
        switch (kind)
        {
            case "blocked":
                for (int i = 0; i < n - 1; i++) states[i] = CheckState.Ok;
                states[n - 1] = CheckState.Fail;
                form.SetPreviewBlocked("Cheat tool: cheatengine-x86_64 (pid 4812)", states);
                break;
            case "verified":
                for (int i = 0; i < n; i++) states[i] = CheckState.Ok;
                form.SetPreviewVerified(states);
                break;
            default:
                // The scanning preview writes the first four checks directly, so it assumes
                // CheckLabels has at least four entries; 62 percent sits in the file-integrity
                // stage.
                states[0] = CheckState.Ok;
                states[1] = CheckState.Ok;
                states[2] = CheckState.Active;
                states[3] = CheckState.Pending;
                form.SetPreviewScanning(62, "Verifying game files...", states);
                break;
        }

        using var bmp = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
        bmp.Save(path, ImageFormat.Png);
    }
}
