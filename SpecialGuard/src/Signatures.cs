/*
 * Holds the tool signatures used by the scan: built-in defaults, extended by entries from an
 * encrypted JSON file in the game directory and then by names from the configuration. An allowlist
 * exempts matching processes. Matching is by case-insensitive substring, so a process or title
 * containing a signature anywhere is a hit.
 */
using System.Text.Json;

namespace SpecialGuard;

// Known bad tools, matched by process name, window title, or injected DLL.
public sealed class Signatures
{
    public HashSet<string> ProcessNames { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "cheatengine", "wpepro", "wpe", "mubot", "muhelper", "artmoney",
        "ollydbg", "x64dbg", "injector", "openkore"
    };

    public List<string> WindowTitles { get; } = new()
    {
        "cheat engine", "wpe pro", "mu bot", "trade hack", "speed hack", "trainer"
    };

    public HashSet<string> InjectedDlls { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "speedhack.dll", "hack.dll", "cheat.dll", "inject.dll", "mubot.dll", "aimbot.dll"
    };

    /// <summary>
    /// Allowlist entries also match as substrings, so an entry exempts every process whose name
    /// contains it.
    /// </summary>
    private readonly HashSet<string> _allow = new(StringComparer.OrdinalIgnoreCase);

    // Signature database is AES-encrypted on disk (cheat-signatures.dat).
    public static Signatures Build(GuardConfig cfg)
    {
        var sigs = new Signatures();
        // Any parse or type error stops the merge but keeps entries added before it; config extras
        // and the allowlist below are applied regardless.
        try
        {
            var path = Path.Combine(cfg.ResolvedGameDir(), "cheat-signatures.dat");
            string? json = DecryptSignatures(path);
            if (json != null)
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("processNames", out var pn))
                    foreach (var e in pn.EnumerateArray())
                    {
                        var v = e.GetString();
                        if (!string.IsNullOrWhiteSpace(v)) sigs.ProcessNames.Add(v);
                    }
                if (root.TryGetProperty("windowTitles", out var wt))
                    foreach (var e in wt.EnumerateArray())
                    {
                        var v = e.GetString();
                        // The duplicate check on this list is case-sensitive, unlike the two hash
                        // sets.
                        if (!string.IsNullOrWhiteSpace(v) && !sigs.WindowTitles.Contains(v)) sigs.WindowTitles.Add(v);
                    }
                if (root.TryGetProperty("injectedDlls", out var dl))
                    foreach (var e in dl.EnumerateArray())
                    {
                        var v = e.GetString();
                        if (!string.IsNullOrWhiteSpace(v)) sigs.InjectedDlls.Add(v);
                    }
            }
        }
        catch { /* built-in defaults remain */ }

        foreach (var p in cfg.ExtraProcessSignatures) sigs.ProcessNames.Add(p);
        // Config window titles are appended without a duplicate check.
        foreach (var w in cfg.ExtraWindowSignatures) sigs.WindowTitles.Add(w);
        foreach (var a in cfg.Allowlist) sigs._allow.Add(a);
        return sigs;
    }

    // AES-256-CBC blob: IV(16) + ciphertext, key baked into the binary.
    private static readonly byte[] SigKey = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");

    private static string? DecryptSignatures(string path)
    {
        try
        {
            // Missing files, blobs of 16 bytes or less, and any decryption failure such as bad
            // padding all yield null, leaving the defaults.
            if (!File.Exists(path)) return null;
            byte[] blob = File.ReadAllBytes(path);
            if (blob.Length <= 16) return null;
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = SigKey;
            // The first 16 bytes are the IV; the rest is ciphertext decrypted with the default CBC
            // mode and PKCS7 padding.
            aes.IV = blob[..16];
            using var dec = aes.CreateDecryptor();
            byte[] plain = dec.TransformFinalBlock(blob, 16, blob.Length - 16);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    public bool IsAllowed(string processName)
        => _allow.Count > 0 && _allow.Any(a => processName.Contains(a, StringComparison.OrdinalIgnoreCase));

    public string? MatchProcessName(string processName)
    {
        if (IsAllowed(processName)) return null;
        // Returns the first signature found in set iteration order; for example, with "wpe"
        // present, "mywpetool" matches.
        foreach (var s in ProcessNames)
            if (processName.Contains(s, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    public string? MatchWindowTitle(string title)
    {
        foreach (var s in WindowTitles)
            if (title.Contains(s, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }
}
