/*
 * Checks the machine and a running game process for blacklisted tools: process names and window
 * titles, kernel driver names, module names in the game, modules from outside the launcher and
 * Windows folders with their signature status, a clock mismatch, a debugger on the launcher, and
 * foreign processes holding write-access handles to the game. The built-in lists are extended
 * once, in the static constructor, from an AES-encrypted JSON file beside the executable; if that
 * file is absent or unreadable, only the built-in lists apply. The string checks return a Hebrew
 * message on the first hit and null otherwise, and failures caught inside a check count as no
 * finding.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MuLauncher;

/// <summary>
/// זיהוי תוכנות עריכת זיכרון (WPE, MuBot, Cheat Engine...) והזרקת DLL לתהליך המשחק.
/// רשימת התהליכים/החלונות טעונה מ-(  cheat-signatures.dat  ) (מוצפן AES) ונופלת ל-fallback מובנה.
/// אזהרה: Cheat Engine משמש גם להנדסה לגיטימית — בדיקת ה-memory-handle והסינון היגיאני מצמצמים false-positive.
/// </summary>
public static class AntiHack
{
    /// <summary>
    /// Matched by substring rather than equality in FindForbiddenProcess, so "ahk" hits any process
    /// name containing those three letters; the set ignores case and the static constructor extends
    /// it.
    /// </summary>
    private static readonly HashSet<string> BlacklistNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cheatengine", "wpepro", "wpe", "mubot", "muhelper", "artmoney",
        "ollydbg", "x64dbg", "injector", "openkore", "autohotkey", "ahk"
    };
    /// <summary>
    /// A List rather than a set, so the static constructor checks Contains before adding to keep
    /// entries unique; that Contains compares case-sensitively, while matching in
    /// FindForbiddenProcess ignores case.
    /// </summary>
    private static readonly List<string> BlacklistTitles = new()
    {
        "cheat engine", "wpe pro", "mu bot", "trade hack", "speed hack", "trainer"
    };
    /// <summary>
    /// Compared against a module's bare file name by exact, case-insensitive equality, unlike the
    /// substring match used for process names.
    /// </summary>
    private static readonly HashSet<string> SuspiciousDlls = new(StringComparer.OrdinalIgnoreCase)
    {
        "speedhack.dll", "hack.dll", "cheat.dll", "inject.dll", "mubot.dll", "aimbot.dll"
    };

    // מפתח ייחודי לפרויקט (32 בייתים)
    private static readonly byte[] SigKey = Convert.FromHexString(
        "0000000000000000000000000000000000000000000000000000000000000000");

    /// <summary>
    /// Expects the file as a 16-byte IV followed by the ciphertext, decrypted with the Aes.Create
    /// defaults (CBC, PKCS7) and read as UTF-8. Returns null when the file is missing, holds 16
    /// bytes or fewer so there is no ciphertext, or decryption throws, for example on bad padding.
    /// </summary>
    private static string? LoadSignatureJson()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "cheat-signatures.dat");
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            if (data.Length <= 16) return null;
            using var aes = Aes.Create();
            aes.Key = SigKey;
            aes.IV = data[..16];
            using var dec = aes.CreateDecryptor();
            var json = dec.TransformFinalBlock(data, 16, data.Length - 16);
            return Encoding.UTF8.GetString(json);
        }
        catch { return null; }
    }
    /// <summary>
    /// Compared by exact, case-insensitive equality against the driver base names read in
    /// FindForbiddenDriver.
    /// </summary>
    private static readonly HashSet<string> ForbiddenDrivers = new(StringComparer.OrdinalIgnoreCase)
    {
        "procexp152.sys", "procexp.sys", "dbk64.sys", "dbk32.sys", "dbk.sys", "kprocesshacker.sys", "processhacker.sys"
    };

    /// <summary>
    /// All static field initializers, including ForbiddenDrivers declared below LoadSignatureJson,
    /// run before this body, so every list exists when the JSON is merged in. The expected keys are
    /// processNames, windowTitles, injectedDlls and forbiddenDrivers, each an array of strings;
    /// blanks are skipped and an absent key leaves its built-in list unchanged. An exception
    /// part-way keeps whatever was already added.
    /// </summary>
    static AntiHack()
    {
        try
        {
            var sigJson = LoadSignatureJson();
            if (string.IsNullOrWhiteSpace(sigJson)) return;

            using var doc = JsonDocument.Parse(sigJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("processNames", out var names))
                foreach (var n in names.EnumerateArray())
                {
                    var s = n.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) BlacklistNames.Add(s);
                }
            if (root.TryGetProperty("windowTitles", out var titles))
                foreach (var t in titles.EnumerateArray())
                {
                    var s = t.GetString();
                    if (!string.IsNullOrWhiteSpace(s) && !BlacklistTitles.Contains(s)) BlacklistTitles.Add(s);
                }
            if (root.TryGetProperty("injectedDlls", out var sus))
                foreach (var d in sus.EnumerateArray())
                {
                    var s = d.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) SuspiciousDlls.Add(s);
                }
            if (root.TryGetProperty("forbiddenDrivers", out var drivers))
                foreach (var d in drivers.EnumerateArray())
                {
                    var s = d.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) ForbiddenDrivers.Add(s);
                }
        }
        catch { }
    }

    /// <summary>מחזיר הודעת חסימה אם זוהתה תוכנה אסורה; אחרת null.</summary>
    public static string? FindForbiddenProcess()
    {
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // The first process whose name contains any blacklisted fragment ends the scan, so
                // later processes are not examined.
                if (BlacklistNames.Any(b => p.ProcessName.Contains(b, StringComparison.OrdinalIgnoreCase)))
                    return $"תוכנת עריכת זיכרון: {p.ProcessName}";
                // MainWindowTitle is empty for processes without a main window, so those are
                // judged by name only.
                if (!string.IsNullOrEmpty(p.MainWindowTitle))
                    foreach (var t in BlacklistTitles)
                        if (p.MainWindowTitle.Contains(t, StringComparison.OrdinalIgnoreCase))
                            return $"חלון חשוד: {p.MainWindowTitle}";
            }
            catch { /* תהליך נסגר/אין הרשאה */ }
        }
        return null;
    }

    /// <summary>
    /// An error on one module skips just that module; an error enumerating Modules itself, such as
    /// access denied, ends the scan with null.
    /// </summary>
    public static string? FindSuspiciousModule(Process gameProcess)
    {
        try
        {
            foreach (ProcessModule m in gameProcess.Modules)
            {
                try
                {
                    var dllName = Path.GetFileName(m.FileName);
                    if (SuspiciousDlls.Contains(dllName))
                        return $"DLL חשוד: {dllName}";
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    public sealed record ForeignModule(string Name, string Path, bool Signed);

    /// <summary>
    /// Lists every game module whose path lies outside both the launcher's base folder and the
    /// Windows folder, with whether WinVerifyTrust accepts its signature. Matching is a lowercased
    /// prefix test: a module under C:\Windows\System32 is skipped, while one under a user folder is
    /// listed.
    /// </summary>
    public static List<ForeignModule> ScanForeignModules(Process gameProcess)
    {
        var foreign = new List<ForeignModule>();
        string root = "";
        string winDir = @"c:\windows";
        // If a lookup throws, its default stays: an empty root turns off the launcher-folder
        // exclusion through the Length > 0 guard, and winDir keeps the literal path. TrimEnd drops
        // any trailing backslash from BaseDirectory before the prefix test.
        try { root = AppContext.BaseDirectory.TrimEnd('\\').ToLowerInvariant(); } catch { }
        try { winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant(); } catch { }
        try
        {
            foreach (ProcessModule m in gameProcess.Modules)
            {
                try
                {
                    var path = m.FileName ?? "";
                    if (path.Length == 0) continue;
                    var lp = path.ToLowerInvariant();
                    if ((root.Length > 0 && lp.StartsWith(root)) || lp.StartsWith(winDir)) continue;
                    foreign.Add(new ForeignModule(Path.GetFileName(path), path, IsAuthenticodeSigned(path)));
                }
                catch { }
            }
        }
        catch { }
        return foreign;
    }

    // --- Authenticode via WinVerifyTrust ---
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// Builds WINTRUST_FILE_INFO and WINTRUST_DATA in unmanaged memory, runs a verify call with no
    /// UI and no revocation check, then a close call on the same data to release the verifier's
    /// state. Only a zero result from the verify call counts as signed; an exception yields false,
    /// and the finally block frees both allocations on every path.
    /// </summary>
    private static bool IsAuthenticodeSigned(string path)
    {
        IntPtr pFileInfo = IntPtr.Zero, pData = IntPtr.Zero;
        try
        {
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
            pFileInfo = Marshal.AllocHGlobal((int)fileInfo.cbStruct);
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,           // WTD_UI_NONE
                fdwRevocationChecks = 0,  // WTD_REVOKE_NONE
                dwUnionChoice = 1,        // WTD_CHOICE_FILE
                pFile = pFileInfo,
                dwStateAction = 1         // WTD_STATEACTION_VERIFY
            };
            pData = Marshal.AllocHGlobal((int)data.cbStruct);
            Marshal.StructureToPtr(data, pData, false);

            int res = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

            // שחרור מצב
            data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
            // The state handle written by the first call is read back, and the struct is
            // marshalled again so the close call sees the changed action and that handle.
            data.hWVTStateData = Marshal.PtrToStructure<WINTRUST_DATA>(pData).hWVTStateData;
            Marshal.StructureToPtr(data, pData, true);
            WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

            return res == 0;
        }
        catch { return false; }
        finally
        {
            if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            if (pFileInfo != IntPtr.Zero) Marshal.FreeHGlobal(pFileInfo);
        }
    }

    /// <summary>האם העולם זז מהר מהרגיל (speed hack).</summary>
    public static bool IsSpeedHackSuspected()
    {
        // Times 40 ms sleeps with both Stopwatch and TickCount64 and counts samples where the two
        // differ by more than 25 ms. The loop stops after 3 usable samples or 8 attempts. Example:
        // if 6 of 8 attempts exceed 400 ms and are dropped, valid is 2, and both remaining samples
        // reading 42 ms against 10 ms (gap 32) make the result true; 3 valid samples with one
        // anomaly give false.
        int anomalies = 0, valid = 0, attempts = 0;
        while (valid < 3 && attempts < 8)
        {
            attempts++;
            var sw = Stopwatch.StartNew();
            long t0 = Environment.TickCount64;
            Thread.Sleep(40);
            sw.Stop();
            long dt = Environment.TickCount64 - t0;
            if (sw.ElapsedMilliseconds > 400) continue; // preempted
            valid++;
            if (Math.Abs(sw.ElapsedMilliseconds - dt) > 25) anomalies++;
        }
        // With fewer than 2 usable samples there is no verdict, and the result is false.
        return valid >= 2 && anomalies >= 2;
    }

    /// <summary>האם נקודת break-point/דיבוג מחוברת ללאונצ'ר עצמו.</summary>
    public static bool IsLauncherDebugged()
    {
        // Checks only the launcher's own process; an exception from the native call counts as not
        // debugged.
        try { return IsDebuggerPresent(); } catch { return false; }
    }

    [DllImport("kernel32.dll")] private static extern bool IsDebuggerPresent();

    // --- סריקת דרייברים (kernel) אסורים: Process Explorer / DBK / Kernel ProcessHacker ---
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumDeviceDrivers(IntPtr[] ddAddresses, uint cb, out uint cbNeeded);

    [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetDeviceDriverBaseNameW(IntPtr ddAddress, System.Text.StringBuilder lpBaseName, uint nSize);

    /// <summary>האם טעון דרייבר kernel אסור.</summary>
    public static string? FindForbiddenDriver()
    {
        try
        {
            // This first call passes an empty array only to learn the byte size of the driver
            // address list.
            EnumDeviceDrivers(Array.Empty<IntPtr>(), 0, out var needed);
            if (needed == 0) return null;
            // Adds 16 spare slots for drivers loaded between the two calls: for example, 1600
            // bytes needed on 64-bit gives 200 + 16 = 216 slots.
            var arr = new IntPtr[(int)(needed / (uint)IntPtr.Size) + 16];
            if (!EnumDeviceDrivers(arr, (uint)(arr.Length * IntPtr.Size), out needed)) return null;
            // Uses the size returned by the second call, so only filled entries are walked.
            int count = (int)(needed / (uint)IntPtr.Size);
            var sb = new System.Text.StringBuilder(260);
            for (int i = 0; i < count; i++)
            {
                if (arr[i] == IntPtr.Zero) continue;
                sb.Clear();
                // A zero return means the name could not be read; that address is skipped and the
                // scan goes on.
                if (GetDeviceDriverBaseNameW(arr[i], sb, (uint)sb.Capacity) == 0) continue;
                var name = sb.ToString();
                if (ForbiddenDrivers.Contains(name)) return $"דרייבר אסור: {name}";
            }
        }
        catch { }
        return null;
    }

    // --- זיהוי תהליך חיצוני עם handle כתיבה לזיכרון המשחק ---

    private static bool IsTrustedOwner(int pid)
    {
        // Returns true when the owner's path cannot be read, the process has exited, or the path
        // lies under the Windows folder; otherwise the answer is the Authenticode result. Any
        // failure also yields true, so FindMemoryWriteOpener never reports an owner it cannot
        // inspect.
        try
        {
            string? path = null;
            try { path = Process.GetProcessById(pid).MainModule?.FileName; } catch { return true; }
            if (path is null) return true;
            var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (path.StartsWith(winDir, StringComparison.OrdinalIgnoreCase)) return true;
            return IsAuthenticodeSigned(path);
        }
        catch { return true; }
    }

    /// <summary>
    /// One entry of the table that NtQuerySystemInformation fills for class 16; the table starts
    /// with a pointer-sized count, and entries follow back to back at Marshal.SizeOf of this
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_HANDLE_TABLE_ENTRY_INFO
    {
        public ushort UniqueProcessId;
        public ushort CreatorBackTraceIndex;
        public byte ObjectTypeIndex;
        public byte HandleAttributes;
        public ushort HandleValue;
        public IntPtr Object;
        public uint GrantedAccess;
    }

    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int SystemInformationClass, IntPtr SystemInformation, uint SystemInformationLength, out uint ReturnLength);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DuplicateHandle(IntPtr hSourceProcessHandle, IntPtr hSourceHandle, IntPtr hTargetProcessHandle, out IntPtr lpTargetHandle, uint dwDesiredAccess, bool bInheritHandle, uint dwOptions);
    [DllImport("kernel32.dll")] private static extern int GetProcessId(IntPtr hProcess);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr hObject);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();

    /// <summary>האם נפתח handle של הזיכרון של המשחק עם גישת כתיבה על ידי תהליך זר.</summary>
    public static string? FindMemoryWriteOpener(Process gameProcess, int selfPid, int launcherPid)
    {
        int gamePid = gameProcess.Id;
        IntPtr buf = IntPtr.Zero;
        try
        {
            // Starts at 1 MiB and retries while the call reports a length mismatch, freeing the
            // old buffer each time and growing to the reported size plus 4096 bytes of slack.
            uint size = 1024 * 1024;
            int status;
            do
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                buf = Marshal.AllocHGlobal((int)size);
                status = NtQuerySystemInformation(16, buf, size, out uint needed); // SystemHandleInformation
                if (status == unchecked((int)0xC0000004)) size = needed + 4096;    // STATUS_INFO_LENGTH_MISMATCH
            } while (status == unchecked((int)0xC0000004));
            if (status != 0) return null;

            // The count is read at pointer width, and the entries start right after it, at offset
            // IntPtr.Size.
            long count = IntPtr.Size == 8 ? Marshal.ReadInt64(buf) : Marshal.ReadInt32(buf);
            int entrySize = Marshal.SizeOf<SYSTEM_HANDLE_TABLE_ENTRY_INFO>();
            int firstOffset = IntPtr.Size;
            IntPtr hCurr = GetCurrentProcess();

            for (long i = 0; i < count; i++)
            {
                SYSTEM_HANDLE_TABLE_ENTRY_INFO e;
                try { e = Marshal.PtrToStructure<SYSTEM_HANDLE_TABLE_ENTRY_INFO>(buf + firstOffset + (int)(i * entrySize)); }
                catch { continue; }
                int pid = e.UniqueProcessId;
                // The caller supplies selfPid and launcherPid so that the launcher's own handles
                // to the game are not reported.
                if (pid == gamePid || pid == selfPid || pid == launcherPid || pid == 0 || pid == 4) continue;
                // This test runs before the handle's object type is known; the
                // duplicate-and-GetProcessId step below is what confirms the handle refers to the
                // game.
                if ((e.GrantedAccess & 0x0020) == 0) continue; // PROCESS_VM_WRITE
                IntPtr hOther = IntPtr.Zero, hDup = IntPtr.Zero;
                try
                {
                    hOther = OpenProcess(0x0040, false, pid);
                    if (hOther == IntPtr.Zero) continue;
                    // The handle is copied from its owner into this process so that GetProcessId
                    // can report which process it points to; the finally block closes the copy and
                    // the owner handle on every path, including continue and return.
                    if (!DuplicateHandle(hOther, (IntPtr)e.HandleValue, hCurr, out hDup, 0, false, 0x2)) continue;
                    if (GetProcessId(hDup) != gamePid) continue;
                    // Only an owner for which IsTrustedOwner returns false produces the message,
                    // and the first such owner ends the scan.
                    if (IsTrustedOwner(pid)) continue;
                    string name = "?"; try { name = Process.GetProcessById(pid).ProcessName; } catch { }
                    return $"תהליך עם גישת כתיבה לזיכרון המשחק: PID {pid} ({name})";
                }
                catch { }
                finally
                {
                    if (hDup != IntPtr.Zero) CloseHandle(hDup);
                    if (hOther != IntPtr.Zero) CloseHandle(hOther);
                }
            }
        }
        catch { }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
        }
        return null;
    }
}
