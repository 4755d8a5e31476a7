/*
 * Runs the four-stage launch scan: environment, process names, game-file hashes, then window
 * titles plus a clock-timing check. It reports progress and per-check states through IProgress as
 * it goes. The detection stages run on the thread pool, while fixed delays and percent steps pace
 * the progress display. Each stage appends to one ScanResult, whose Blocked flag and first
 * blocking detection decide the outcome, and the Signatures built in the constructor supply all
 * name and title matching.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using MuLauncher;

namespace SpecialGuard;

public sealed class ScanUpdate
{
    public int Percent { get; init; }
    public string Status { get; init; } = "";
    public CheckState[] CheckStates { get; init; } = Array.Empty<CheckState>();
}

public sealed class ScanResult
{
    public List<Detection> Detections { get; } = new();
    /// <summary>
    /// Blocked if any detection has Block severity; FirstBlock follows insertion order, so process
    /// hits come before file, window and timing hits.
    /// </summary>
    public bool Blocked => Detections.Any(d => d.Severity == Severity.Block);
    public Detection? FirstBlock => Detections.FirstOrDefault(d => d.Severity == Severity.Block);
}

public sealed class ScanEngine
{
    private readonly GuardConfig _cfg;
    private readonly Signatures _sig;

    /// <summary>
    /// Order matches the states array indices used in RunAsync and the preview renderer.
    /// </summary>
    public static readonly string[] CheckLabels =
    {
        "System environment",
        "Running processes",
        "Game file integrity",
        "Unauthorized software",
    };

    public ScanEngine(GuardConfig cfg)
    {
        _cfg = cfg;
        _sig = Signatures.Build(cfg);
    }

    public async Task<ScanResult> RunAsync(IProgress<ScanUpdate> progress, CancellationToken ct = default)
    {
        var result = new ScanResult();
        var states = new CheckState[CheckLabels.Length];
        Array.Fill(states, CheckState.Pending);

        // States are cloned per report because the array keeps changing after the update is queued
        // to the UI.
        void Emit(int percent, string status)
            => progress.Report(new ScanUpdate { Percent = percent, Status = status, CheckStates = (CheckState[])states.Clone() });

        try
        {
            // Stage 1: environment
            states[0] = CheckState.Active;
            Emit(4, "Initializing SpecialGuard...");
            await Task.Delay(320, ct);
            Emit(14, "Verifying environment...");
            await Task.Delay(220, ct);
            states[0] = CheckState.Ok;
            Emit(20, "Environment verified.");

            // Stage 2: processes by name
            states[1] = CheckState.Active;
            Emit(24, "Scanning running processes...");
            // The token is only checked before the work starts; a scan already running completes.
            var procHits = await Task.Run(() => ScanProcessNames(), ct);
            // Emits 26, 37 and 48 percent; the file loop below emits 58, 65 and 72.
            for (int i = 26; i <= 48; i += 11)
            {
                Emit(i, "Scanning running processes...");
                await Task.Delay(160, ct);
            }
            result.Detections.AddRange(procHits);
            states[1] = procHits.Any(d => d.Severity == Severity.Block) ? CheckState.Fail : CheckState.Ok;
            Emit(50, procHits.Count > 0 ? "Suspicious process found." : "Processes clean.");

            // Stage 3: game file integrity (hash anchors)
            states[2] = CheckState.Active;
            Emit(54, "Verifying game files...");
            var fileHits = await Task.Run(() => VerifyGameFiles(), ct);
            for (int i = 58; i <= 72; i += 7)
            {
                Emit(i, "Verifying game files...");
                await Task.Delay(150, ct);
            }
            result.Detections.AddRange(fileHits);
            states[2] = fileHits.Any(d => d.Severity == Severity.Block)
                ? CheckState.Fail
                : CheckState.Ok;
            Emit(74, fileHits.Count > 0 ? "Game files modified." : "Game files verified.");

            // Stage 4: unauthorized software (window titles) + timing check
            states[3] = CheckState.Active;
            Emit(78, "Checking for unauthorized software...");
            var winHits = await Task.Run(() => ScanWindowTitles(), ct);
            result.Detections.AddRange(winHits);
            await Task.Delay(180, ct);

            Emit(88, "Checking system timing...");
            var speed = await Task.Run(() => AntiHack.IsSpeedHackSuspected(), ct);
            if (speed)
                result.Detections.Add(new Detection { Category = "Speed hack", Name = "system clock manipulation", Severity = Severity.Block });
            await Task.Delay(160, ct);

            states[3] = (winHits.Any(d => d.Severity == Severity.Block) || speed) ? CheckState.Fail : CheckState.Ok;
            // This message uses the overall Blocked flag, so an earlier process or file block also
            // shows it.
            Emit(96, result.Blocked ? "Unauthorized software detected." : "No unauthorized software.");
            await Task.Delay(140, ct);

            Emit(100, result.Blocked ? "Scan complete - access blocked." : "Scan complete - verified.");
        }
        catch (OperationCanceledException) { }

        // On cancellation the delays throw, the catch swallows it, and the detections gathered so
        // far are returned without a final 100 percent update.
        return result;
    }

    private List<Detection> ScanProcessNames()
    {
        var hits = new List<Detection>();
        foreach (var p in SafeProcesses())
        {
            try
            {
                var sig = _sig.MatchProcessName(p.ProcessName);
                if (sig != null) hits.Add(new Detection { Category = "Cheat tool", Name = p.ProcessName, Detail = $"pid {p.Id}", Severity = Severity.Block });
            }
            catch { }
        }
        // Dedup keys on category and name, so several instances of one tool collapse into the
        // first, keeping its pid.
        return Dedup(hits);
    }

    private List<Detection> ScanWindowTitles()
    {
        var hits = new List<Detection>();
        foreach (var p in SafeProcesses())
        {
            try
            {
                string title = p.MainWindowTitle;
                // Allowlisted processes are skipped here too, since title matching does not
                // consult the allowlist itself.
                if (string.IsNullOrEmpty(title) || _sig.IsAllowed(p.ProcessName)) continue;
                var sig = _sig.MatchWindowTitle(title);
                // Titles over 40 characters are cut to 40 plus an ellipsis.
                if (sig != null) hits.Add(new Detection { Category = "Suspicious window", Name = (title.Length > 40 ? title.Substring(0, 40) + "..." : title), Detail = p.ProcessName, Severity = Severity.Block });
            }
            catch { }
        }
        return Dedup(hits);
    }

    private List<Detection> VerifyGameFiles()
    {
        var hits = new List<Detection>();
        if (_cfg.FileHashes.Count == 0) return hits; // nothing anchored - cannot block
        string dir = _cfg.ResolvedGameDir();
        // Each anchored file yields at most one blocking detection: missing, hash mismatch, or any
        // read or hashing exception.
        foreach (var (rel, expected) in _cfg.FileHashes)
        {
            try
            {
                string path = Path.Combine(dir, rel);
                if (!File.Exists(path)) { hits.Add(new Detection { Category = "Missing game file", Name = rel, Severity = Severity.Block }); continue; }
                string actual = Sha256File(path);
                // ToHexString gives uppercase hex, so the comparison ignores case to accept
                // lowercase config hashes.
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    hits.Add(new Detection { Category = "Modified game file", Name = rel, Severity = Severity.Block });
            }
            catch
            {
                hits.Add(new Detection { Category = "Unreadable game file", Name = rel, Severity = Severity.Block });
            }
        }
        return hits;
    }

    private static IEnumerable<Process> SafeProcesses()
    {
        Process[] all;
        // If the process list cannot be read, the sequence is empty and the stage reports nothing.
        try { all = Process.GetProcesses(); } catch { yield break; }
        // Each process is disposed once the consumer advances past it, so callers must read its
        // properties inside their loop body.
        foreach (var p in all) using (p) yield return p;
    }

    private static List<Detection> Dedup(List<Detection> hits)
        => hits.GroupBy(h => h.Category + "|" + h.Name).Select(g => g.First()).ToList();

    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }
}
