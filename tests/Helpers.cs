using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

// The tests start processes that every scan sees, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    public static readonly string Dir = AppContext.BaseDirectory;

    /// <summary>
    /// Writes cheat-signatures.dat into the test folder, which is the launcher's game folder here,
    /// before AntiHack reads it once per process.
    /// </summary>
    [ModuleInitializer]
    internal static void WriteSignatures()
    {
        var json = """
            {"processNames":["sigtest-proc"],"windowTitles":["sigtest title"],
             "injectedDlls":["sigtest.dll"],"forbiddenDrivers":["sigtest.sys"]}
            """;
        using var aes = Aes.Create();
        // The guard's copy of the key: reading AntiHack's own would run its loader before the file exists.
        aes.Key = Field<byte[]>(typeof(SpecialGuard.Signatures), "SigKey");
        using var enc = aes.CreateEncryptor();
        var cipher = enc.TransformFinalBlock(Encoding.UTF8.GetBytes(json), 0, Encoding.UTF8.GetByteCount(json));
        File.WriteAllBytes(Path.Combine(Dir, "cheat-signatures.dat"), [.. aes.IV, .. cipher]);
    }

    /// <summary>Reads a private field, of an object or of a static class.</summary>
    public static T Field<T>(object owner, string name)
    {
        var type = owner as Type ?? owner.GetType();
        var flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        return (T)type.GetField(name, flags)!.GetValue(owner is Type ? null : owner)!;
    }

    /// <summary>
    /// A copy of /bin/sleep under the given name, so that process scans see that name; it is
    /// killed when disposed.
    /// </summary>
    public static IDisposable StartNamed(string name)
    {
        var path = Path.Combine(NewDir(), name);
        File.Copy("/bin/sleep", path);
        Process.Start("chmod", $"+x {path}")!.WaitForExit();
        var process = Process.Start(path, "120")!;
        return new Killer(process);
    }

    sealed class Killer(Process process) : IDisposable
    {
        public void Dispose()
        {
            try { process.Kill(); } catch { }
            process.Dispose();
        }
    }

    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Pumps the window messages of this thread until the condition holds or time runs out.</summary>
    public static bool WaitFor(Func<bool> condition, double seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed.TotalSeconds > seconds) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    static readonly BlockingCollection<Action> UiWork = new();

    static Helpers()
    {
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in UiWork.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    /// <summary>
    /// Runs a test's body on the one thread that all the tests' windows live on, as in a program:
    /// Mono's Windows Forms hands work posted from other threads to a single window thread.
    /// </summary>
    public static void OnUiThread(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { body(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            done.Set();
        });
        done.Wait();
        error?.Throw();
    }

    /// <summary>Runs one of the built programs from the test folder and waits for it to end.</summary>
    public static int RunExe(string exe, string args)
    {
        using var p = Process.Start(Path.Combine(Dir, exe), args)!;
        Assert.True(p.WaitForExit(60000), $"{exe} {args} did not end");
        return p.ExitCode;
    }
}
