/*
 * Shows the scan's progress and its verdict, painting the check list, the progress bar and the
 * messages itself from a few fields. When shown, except in Preview mode, it runs ScanEngine with a
 * Progress that feeds SetPreviewScanning, then marks itself blocked by the first detection or
 * verified. Gate mode closes at once, Live closes 1.5 s after a pass, and Test mode and a blocked
 * Live run stay open. Closing cancels the scan and sets the exit code. In Preview mode no scan
 * runs, so the state comes only from the public SetPreview methods.
 */
using System.Drawing;

namespace SpecialGuard;

/// <summary>
/// The scanner window. It paints its whole state itself in OnPaint, because RenderPreview snapshots
/// it with DrawToBitmap, and Mono's DrawToBitmap paints no child controls.
/// </summary>
public sealed class GuardForm : Form
{
    public enum RunMode { Live, Test, Gate, Preview }

    private readonly GuardConfig _cfg;
    private readonly RunMode _mode;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// OnPaint indexes this array up to CheckLabels.Length, so any array passed in must be at least
    /// that long; until the first update every entry holds the enum's default value.
    /// </summary>
    private CheckState[] _states = new CheckState[ScanEngine.CheckLabels.Length];
    private int _percent;
    private string _status = "";
    private string? _blockReason;
    private bool _verified;

    public GuardForm(GuardConfig cfg, RunMode mode)
    {
        _cfg = cfg;
        _mode = mode;
        Text = "SpecialGuard";
        ClientSize = new Size(440, 250);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        DoubleBuffered = true;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_mode == RunMode.Preview) return;
        // A Progress created on the window's thread posts its callbacks back to that thread, so
        // the fields only change there.
        var progress = new Progress<ScanUpdate>(u => SetPreviewScanning(u.Percent, u.Status, u.CheckStates));
        var result = await new ScanEngine(_cfg).RunAsync(progress, _cancel.Token);
        // Stops without a verdict if the window was closed while the scan ran.
        if (_cancel.IsCancellationRequested) return;
        // An empty Detail gives "Category: Name", such as "Missing game file: main.exe"; any other
        // Detail is added in parentheses.
        if (result.FirstBlock is { } d)
            SetPreviewBlocked(d.Detail.Length == 0 ? $"{d.Category}: {d.Name}" : $"{d.Category}: {d.Name} ({d.Detail})", _states);
        else
            SetPreviewVerified(_states);

        if (_mode == RunMode.Gate) Close();
        else if (_mode == RunMode.Live && !result.Blocked)
        {
            await Task.Delay(1500);
            Close();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _cancel.Cancel();
        // Any close without a pass gives 1, whether the run was blocked or the scan was still
        // running.
        Environment.ExitCode = _verified ? 0 : 1;
        base.OnFormClosed(e);
    }

    public void SetPreviewScanning(int percent, string status, CheckState[] states)
    {
        _percent = percent;
        _status = status;
        _states = states;
        Invalidate();
    }

    public void SetPreviewBlocked(string reason, CheckState[] states)
    {
        _blockReason = reason;
        _states = states;
        Invalidate();
    }

    public void SetPreviewVerified(CheckState[] states)
    {
        _verified = true;
        _states = states;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using var title = new Font(Font.FontFamily, 14, FontStyle.Bold);
        g.DrawString("SpecialGuard", title, Brushes.Black, 20, 12);

        for (int i = 0; i < ScanEngine.CheckLabels.Length; i++)
        {
            // Rows are 26 px apart from y = 52, one per check label.
            int y = 52 + i * 26;
            var state = _states[i];
            var mark = state switch
            {
                CheckState.Active => Brushes.DodgerBlue,
                CheckState.Ok => Brushes.SeaGreen,
                CheckState.Fail => Brushes.Crimson,
                _ => Brushes.LightGray,
            };
            g.FillEllipse(mark, 22, y + 2, 12, 12);
            g.DrawString($"{ScanEngine.CheckLabels[i]} - {state}", Font, Brushes.Black, 44, y);
        }

        g.DrawRectangle(Pens.Gray, 20, 160, 350, 16);
        // The fill scales 349 px by the percent with integer division, so 50% gives 349 * 50 / 100
        // = 174 px.
        g.FillRectangle(Brushes.DodgerBlue, 21, 161, 349 * _percent / 100, 15);
        g.DrawString($"{_percent}%", Font, Brushes.Black, 380, 160);
        g.DrawString(_status, Font, Brushes.Black, 20, 184);
        // A block reason is shown in place of the verified line.
        if (_blockReason != null) g.DrawString(_blockReason, Font, Brushes.Crimson, 20, 210);
        else if (_verified) g.DrawString("Verified - the game may start.", Font, Brushes.SeaGreen, 20, 210);
    }
}
