using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MuLauncher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // ── 특수 모드: 자기 자신 파일 교체 (재시작 후 실행) ──────────────
            //   --apply-swap <PID> <새파일상대경로> ...
            if (args.Length >= 2 && args[0] == "--apply-swap")
            {
                ApplySwap(args);
                return;
            }

            Application.SetHighDpiMode(HighDpiMode.SystemAware);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// 실행 중 프로세스가 자기 자신 EXE/DLL을 교체할 수 없으므로,
        /// 별도 프로세스로 원본 프로세스 종료를 기다렸다가 파일을 교체하고
        /// 새 버전으로 런처를 다시 시작한다.
        /// </summary>
        private static void ApplySwap(string[] args)
        {
            try
            {
                // An unparsable PID returns at once, so the launcher is not restarted.
                if (!int.TryParse(args[1], out int parentPid)) return;

                try
                {
                    // If the parent has already exited this throws, which is ignored, and the swap
                    // proceeds.
                    var p = Process.GetProcessById(parentPid);
                    var waited = Stopwatch.StartNew();
                    p.WaitForExit(30000);
                    // Mono's WaitForExit returns at once for a process that is not its child, so
                    // the rest of the 30 seconds is waited out by polling HasExited.
                    while (!p.HasExited && waited.ElapsedMilliseconds < 30000) Thread.Sleep(100);
                }
                catch { }

                string baseDir = AppContext.BaseDirectory;
                for (int i = 2; i < args.Length; i++)
                {
                    string rel = args[i].Replace('/', Path.DirectorySeparatorChar);
                    string ext = Path.GetExtension(rel);
                    // For "bin/Foo.dll" the source is "bin/Foo_new.dll"; with no extension, ext is
                    // empty and "_new" is simply appended.
                    string src = Path.Combine(baseDir, rel[..^ext.Length] + "_new" + ext);
                    string dst = Path.Combine(baseDir, rel);
                    if (!File.Exists(src)) continue;

                    // A locked file is retried up to 40 times at 500 ms, about 20 seconds, before
                    // the entry is left as it is.
                    for (int attempt = 0; attempt < 40; attempt++)
                    {
                        bool backedUp = false;
                        try
                        {
                            if (File.Exists(dst))
                            {
                                string oldP = dst + ".old";
                                // File.Move throws when the target exists, so any earlier backup
                                // is removed first.
                                try { if (File.Exists(oldP)) File.Delete(oldP); } catch { }
                                File.Move(dst, oldP);
                                backedUp = true;
                            }
                            File.Move(src, dst);
                            break;
                        }
                        catch
                        {
                            // A failed move puts the current file back from its backup, removing
                            // any copy that Mono's File.Move left at dst before it failed.
                            if (backedUp) try { File.Delete(dst); File.Move(dst + ".old", dst); } catch { }
                            Thread.Sleep(500);
                        }
                    }
                }
            }
            catch { }

            // The restart runs even when some swaps failed.
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MuLauncher.exe"))
                {
                    UseShellExecute = true,
                };
                Process.Start(psi);
            }
            catch { }
        }
    }
}
