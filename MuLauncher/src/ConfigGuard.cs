/*
 * Reads, edits and XOR-masks an INI-style config file. ReadConfig turns either plain text or a
 * file that starts with the four magic bytes into text. Each public method then splits that text
 * on LF, trims CR, changes the lines and writes them back joined with CRLF. Enforce pins ServerIP
 * and ServerPort to fixed constants, and Cleanup removes those keys. ReadGameSettings and
 * SaveGameSettings move window size, display mode and a DPAPI-protected username between the
 * [Window] and [LOGIN] sections and a GameSettings record, using SetIni for in-place edits. The
 * only shared state is the read-only key, magic and encoding fields.
 */
using System.Text;
using System.Security.Cryptography;

namespace MuLauncher;

/// <summary>
/// Enforces launcher connection settings in config.ini.
/// </summary>
public static class ConfigGuard
{
    // ── XOR obfuscation ────────────────────────────────────────────────────────
    private static readonly byte[] XorKey = [0x01,0x02,0x03,0x04,0x05,0x06,0x07,0x08,0x09,0x0A,0x0B,0x0C,0x0D,0x0E,0x0F,0x10];
    /// <summary>
    /// UTF-8 without a byte order mark, used for every read and write, so a masked file begins
    /// directly with the magic header.
    /// </summary>
    private static readonly Encoding NoBom = new UTF8Encoding(false);

    // ── IsEncrypted: checks if the file starts with the XOR magic header ───────
    private static readonly byte[] Magic = [0x4D,0x58,0x43,0x21];
    /// <summary>
    /// Compares only the first four bytes with Magic. A file shorter than that, or any I/O error,
    /// gives false.
    /// </summary>
    private static bool IsEncrypted(string path)
    {
        try
        {
            var h = new byte[Magic.Length];
            using var fs = File.OpenRead(path);
            return fs.Read(h, 0, Magic.Length) == Magic.Length && h[0]==Magic[0] && h[1]==Magic[1] && h[2]==Magic[2] && h[3]==Magic[3];
        }
        catch { return false; }
    }

    // ── ReadConfig: transparently decrypts if XOR encrypted, else reads plain ──
    private static string ReadConfig(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // When the header is present it is stripped, and each remaining byte is XORed with the
        // key, cycling every 16 bytes. For example, content byte index 16 uses XorKey[0] again.
        if (bytes.Length >= Magic.Length && bytes[0]==Magic[0] && bytes[1]==Magic[1] && bytes[2]==Magic[2] && bytes[3]==Magic[3])
        {
            var data = bytes[Magic.Length..];
            for (int i = 0; i < data.Length; i++)
                data[i] ^= XorKey[i % XorKey.Length];
            return NoBom.GetString(data);
        }
        // With no header, the whole file is decoded as plain UTF-8.
        return NoBom.GetString(bytes);
    }

    private const string CORRECT_IP   = "game-server.example";
    private const int    CORRECT_PORT = 44406;

    // ── WriteConfigEncrypted: writes XOR-encrypted config to disk ──────────────
    private static void WriteConfigEncrypted(string path, string content)
    {
        // Masking starts at content index 0, just as ReadConfig unmasks from the first byte after
        // the header, so the two steps invert each other.
        var bytes = NoBom.GetBytes(content);
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] ^= XorKey[i % XorKey.Length];

        // The header comes first and the masked content follows, so the total length is 4 plus the
        // content length.
        var result = new byte[Magic.Length + bytes.Length];
        Magic.CopyTo(result, 0);
        bytes.CopyTo(result, Magic.Length);
        File.WriteAllBytes(path, result);
    }

    /// <summary>
    /// Forces ServerIP/ServerPort to the fixed server address in config.ini.
    /// </summary>
    public static void Enforce(string configPath)
    {
        // A missing file stays missing; no config is created here.
        if (!File.Exists(configPath)) return;

        // Splitting on LF and trimming CR makes CRLF and LF files parse the same way.
        var lines = ReadConfig(configPath).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        bool hasIP   = false;
        bool hasPort = false;

        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();
            // Matching uses the trimmed line and ignores case and section. Every matching line is
            // rewritten, not only the first.
            if (trimmed.StartsWith("ServerIP=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"ServerIP={CORRECT_IP}";
                hasIP = true;
            }
            else if (trimmed.StartsWith("ServerPort=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"ServerPort={CORRECT_PORT}";
                hasPort = true;
            }
        }

        var result = new List<string>(lines);
        // Only keys found nowhere are added, right after the first [CONNECTION SETTINGS] header.
        if (!hasIP || !hasPort)
        {
            int idx = -1;
            for (int i = 0; i < result.Count; i++)
                if (result[i].Trim().Equals("[CONNECTION SETTINGS]", StringComparison.OrdinalIgnoreCase))
                { idx = i + 1; break; }

            if (idx >= 0)
            {
                // Port is inserted before IP at the same index, so IP ends up first. With the
                // header at index 3, port goes to 4, then IP takes 4 and pushes port to 5.
                if (!hasPort) result.Insert(idx, $"ServerPort={CORRECT_PORT}");
                if (!hasIP)   result.Insert(idx, $"ServerIP={CORRECT_IP}");
            }
            else
            {
                // With no such header, the header and the missing keys are appended at the end.
                result.Add("[CONNECTION SETTINGS]");
                if (!hasIP)   result.Add($"ServerIP={CORRECT_IP}");
                if (!hasPort) result.Add($"ServerPort={CORRECT_PORT}");
            }
        }

        // Written as text with CRLF line ends and no BOM.
        File.WriteAllText(configPath, string.Join("\r\n", result), NoBom);
    }

    /// <summary>
    /// Removes the ServerIP/ServerPort lines from config.ini.
    /// </summary>
    public static void Cleanup(string configPath)
    {
        if (!File.Exists(configPath)) return;

        // Drops every line whose trimmed text starts with ServerIP= or ServerPort=, in any case or
        // section. All other lines keep their order.
        var lines = ReadConfig(configPath)
            .Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l =>
            {
                var t = l.Trim();
                return !t.StartsWith("ServerIP=", StringComparison.OrdinalIgnoreCase) &&
                       !t.StartsWith("ServerPort=", StringComparison.OrdinalIgnoreCase);
            })
            .ToArray();

        // Saved masked, with CRLF between lines.
        WriteConfigEncrypted(configPath, string.Join("\r\n", lines));
    }

    // ── Game settings (username, resolution, display mode) ────────────────────

    public sealed record GameSettings(string Username, int Width, int Height, bool Windowed);

    /// <summary>
    /// Reads saved game settings from config.ini.
    /// Returns sensible defaults if the file doesn't exist.
    /// </summary>
    public static GameSettings ReadGameSettings(string configPath)
    {
        // These defaults are returned when the file is absent, a key is missing, or reading
        // throws.
        string username = "";
        int    width    = 1920;
        int    height   = 1080;
        bool   windowed = true;

        try
        {
            if (File.Exists(configPath))
            {
                var lines = ReadConfig(configPath).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                string currentSection = "";

                foreach (var line in lines)
                {
                    string t = line.Trim();
                    // A header line only changes currentSection. Keys that come before any header
                    // match neither section and are ignored.
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        currentSection = t;
                        continue;
                    }
                    int eq = t.IndexOf('=');
                    // Skips lines with no '=' or with '=' in first position.
                    if (eq <= 0) continue;
                    string key = t[..eq].Trim();
                    string val = t[(eq + 1)..].Trim();

                    // Windowed is true for any value other than exactly "0", so "1", "yes" or an
                    // empty value all mean windowed.
                    if (currentSection.Equals("[Window]", StringComparison.OrdinalIgnoreCase))
                    {
                        // On a parse failure, int.TryParse sets its out argument to 0, so a bad
                        // Width or Height yields 0 rather than the default.
                        if      (key.Equals("Width",    StringComparison.OrdinalIgnoreCase)) int.TryParse(val, out width);
                        else if (key.Equals("Height",   StringComparison.OrdinalIgnoreCase)) int.TryParse(val, out height);
                        else if (key.Equals("Windowed", StringComparison.OrdinalIgnoreCase)) windowed = val != "0";
                    }
                    else if (currentSection.Equals("[LOGIN]", StringComparison.OrdinalIgnoreCase) &&
                             key.Equals("EncryptedUsername", StringComparison.OrdinalIgnoreCase))
                    {
                        // A later EncryptedUsername in [LOGIN] overwrites an earlier one. A value
                        // that cannot be decrypted yields an empty username.
                        username = DecryptUsername(val);
                    }
                }
            }
        }
        catch { /* return defaults */ }

        return new GameSettings(username, width, height, windowed);
    }

    /// <summary>
    /// Saves username (encrypted), resolution, and display mode to config.ini.
    /// Other INI sections are preserved.
    /// </summary>
    public static void SaveGameSettings(string configPath, string username, int width, int height, bool windowed)
    {
        // A missing file starts as a single empty line, because splitting empty text gives one
        // element.
        var lines = (File.Exists(configPath) ? ReadConfig(configPath) : "")
            .Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        SetIni(lines, "[Window]", "Width",    width.ToString());
        SetIni(lines, "[Window]", "Height",   height.ToString());
        SetIni(lines, "[Window]", "Windowed", windowed ? "1" : "0");

        // A null or blank username leaves existing [LOGIN] entries untouched. Otherwise the
        // trimmed name is stored and RememberMe is set to 1.
        if (!string.IsNullOrWhiteSpace(username))
        {
            SetIni(lines, "[LOGIN]", "EncryptedUsername", EncryptUsername(username.Trim()));
            SetIni(lines, "[LOGIN]", "RememberMe",        "1");
        }

        WriteConfigEncrypted(configPath, string.Join("\r\n", lines));
    }

    /// <summary>
    /// Inserts or updates a key within a named INI section, preserving all other content.
    /// </summary>
    private static void SetIni(List<string> lines, string section, string key, string value)
    {
        // secEnd defaults to the list end, so the last section runs to the end of the file.
        int secStart = -1, secEnd = lines.Count;
        for (int i = 0; i < lines.Count; i++)
        {
            string t = lines[i].Trim();
            if (secStart < 0)
            {
                // The first matching header wins. After it, the next line starting with '[' closes
                // the section.
                if (t.Equals(section, StringComparison.OrdinalIgnoreCase)) secStart = i;
            }
            else if (t.StartsWith("["))
            {
                secEnd = i;
                break;
            }
        }

        if (secStart < 0)
        {
            // If the section is absent, the header and key are appended at the end.
            lines.Add(section);
            lines.Add(key + "=" + value);
            return;
        }

        for (int i = secStart + 1; i < secEnd; i++)
        {
            string t = lines[i].Trim();
            int eq = t.IndexOf('=');
            if (eq > 0 && t[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = key + "=" + value;
                return;
            }
        }

        // If the key is absent, it goes just before the next header, or at the end. With [Window]
        // at 0 and [LOGIN] at 3, the key lands at 3 and [LOGIN] moves to 4.
        lines.Insert(secEnd, key + "=" + value);
    }

    // ── Username cipher: DPAPI (user-scoped) → hex text ──────────────────────
    // Null-terminated wide string (UTF-16) encrypted with the running Windows
    // user's DPAPI key, hex-encoded for the INI text format. Decrypt fails
    // gracefully and yields an empty username.

    private static string DecryptUsername(string hex)
    {
        try
        {
            // Odd-length or non-hex text makes FromHexString throw. That, or Unprotect failing for
            // another Windows user, falls into the catch and returns an empty string.
            var protectedBytes = Convert.FromHexString(hex);
            var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            // Removes the trailing null characters that EncryptUsername appends.
            return Encoding.Unicode.GetString(plain).TrimEnd('\0');
        }
        catch { return ""; }
    }

    private static string EncryptUsername(string username)
    {
        // The appended terminator becomes two zero bytes in UTF-16. CurrentUser scope ties the
        // protected bytes to the running Windows user.
        var plain    = Encoding.Unicode.GetBytes(username + "\0");
        var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        // Produces uppercase hex, two characters per byte, which Convert.FromHexString in
        // DecryptUsername reads back.
        return Convert.ToHexString(protectedBytes);
    }
}
