/*
 * Starts the UI as a single instance per session, coordinated through named kernel objects. A
 * mutex decides which launch owns the UI, an auto-reset show event lets later launches wake it,
 * and an exit event lets an --exit launch close it. The owning process sets up logging, exception
 * handlers, theme and license in that order. A background thread then waits on both events and
 * forwards each signal to the main form while the message loop runs.
 */
using SOLMEVIO.Tools.WinFormsKit;

using Serilog;

using SQLBulwark.Core.Config;
using SQLBulwark.Core.Licensing;
using SQLBulwark.Core.Logging;


namespace SQLBulwark.UI;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // --exit asks any running UI instance to close (used by the uninstaller).
        if (args.Any(a => a.Equals("--exit", StringComparison.OrdinalIgnoreCase)))
        {
            // TryOpenExisting fails when no UI instance has created the exit event, so --exit then
            // does nothing and still returns 0.
            if (EventWaitHandle.TryOpenExisting(@"Local\SQLBulwark_UI_Exit", out EventWaitHandle? stop))
            {
                stop.Set(); stop.Dispose();
            }

            return 0;
        }

        // One UI instance. A second launch signals the existing instance to come
        // to the foreground instead of opening another.
        using Mutex mutex = new Mutex(true, @"Local\SQLBulwark_UI", out bool first);
        using EventWaitHandle showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SQLBulwark_UI_Show");
        // first is false when the named mutex already existed; the owner's listener thread
        // consumes the auto-reset show signal.
        if (!first) { showSignal.Set(); return 0; }

        // Config directory and log setup is best-effort.
        try
        {
            Paths.EnsureAll();
            // If this throws, Log.Logger keeps Serilog's default silent logger, so later Log calls
            // still run harmlessly.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(w => w.File(Path.Combine(Paths.LogDir, "SQLBulwark-.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1024L * 1024 * 1024, rollOnFileSizeLimit: false,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"))
                .AddAutoTicket("SQLBulwark", AppInfo.Version)
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        ApplicationConfiguration.Initialize();

        // Safety net: log and report unexpected exceptions.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => { Log.Error(e.Exception, "UI.ThreadException"); MessageBox.Show("Something went wrong and was reported to SOLMEVIO: " + e.Exception.Message, "SQLBulwark", MessageBoxButtons.OK, MessageBoxIcon.Error); };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) { Log.Fatal(ex, "UI.UnhandledException"); } Log.CloseAndFlush(); };

        ThemeManager.Initialize(UiSettingsStore.PathFor("SQLBulwark"), ThemeChoice.Auto);
        // Validate the license before any tool UI opens.
        AppLicense.Initialize();
        MainForm form = new MainForm();
        using EventWaitHandle exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SQLBulwark_UI_Exit");
        // WaitAny returns the index of the signalled handle: 0 means the show event, 1 the exit
        // event; as a background thread it does not keep the process alive after Application.Run
        // returns.
        Thread listener = new Thread(() =>
        {
            WaitHandle[] handles = { showSignal, exitSignal };
            while (true)
            {
                if (WaitHandle.WaitAny(handles) == 0) form.ShowFromOtherLaunch();
                else form.ExitFromInstaller();
            }
        }) { IsBackground = true };
        listener.Start();
        Application.Run(form);
        Log.CloseAndFlush();
        return 0;
    }
}
