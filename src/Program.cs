/*
 * Program entry point: installs global error handlers, then checks the command-line flags in a
 * fixed order and runs the first matching helper, self-test or QA mode, otherwise starting the
 * main window. Each mode returns as soon as it finishes, so only one runs per launch. Storage and
 * memory QA write their exception to a text file and set exit code 1 instead of showing a dialog.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RenreTra;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // UI-thread exceptions go to `ThreadException` and are shown as an error dialog;
        // exceptions on other threads reach `UnhandledException`, which only records them.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Diagnostics.ShowError("An application operation failed", e.Exception, null);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Diagnostics.Record("Fatal unhandled error", e.ExceptionObject as Exception);
        try
        {
            MainCore(args);
        }
        catch (Exception error)
        {
            Diagnostics.ShowError("RenreTra could not continue", error, null);
            Environment.ExitCode = 1;
        }
    }

    private static void MainCore(string[] args)
    {
        // The sensor helper is recognised only as the first argument, whereas the other flags
        // match at any position.
        if (args.Length != 0 && args[0] == "--sensor-helper")
        {
            SensorBridge.HelperAsync(args).GetAwaiter().GetResult();
            return;
        }
        // `Contains` compares whole arguments, so flags match exactly; when several are given, the
        // earliest check in this sequence wins.
        if (args.AsSpan().Contains("--self-test"))
        {
            Engine.SelfTest();
            LocalRuns.SelfTest();
            Stability.SelfTest();
            Telemetry.SelfTest();
            SensorBridge.SelfTest();
            return;
        }
        if (args.AsSpan().Contains("--presentation-qa"))
        {
            PresentationQa.Run();
            return;
        }
        if (args.AsSpan().Contains("--earth-flight-qa"))
        {
            ExploreQa.Run();
            return;
        }
        if (args.AsSpan().Contains("--storage-qa"))
        {
            try
            {
                StorageCheck.SelfTest();
            }
            catch (Exception error)
            {
                File.WriteAllText("storage-qa-error.txt", error.ToString());
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args.AsSpan().Contains("--memory-qa"))
        {
            try
            {
                MemoryChecks.SelfTest();
            }
            catch (Exception error)
            {
                File.WriteAllText("memory-check-qa-error.txt", error.ToString());
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args.AsSpan().Contains("--gpu-qa"))
        {
            GpuQa.Run();
            return;
        }
        if (args.AsSpan().Contains("--demo-lifecycle-qa"))
        {
            DemoLifecycleQa.Run();
            return;
        }
        // When both flags are present, `--demo-qa` takes precedence over `--demo` because it is
        // checked first.
        if (args.AsSpan().Contains("--demo-qa"))
        {
            Demo.Run(true);
            return;
        }
        if (args.AsSpan().Contains("--demo"))
        {
            Demo.Run(false);
            return;
        }
        ApplicationConfiguration.Initialize();
        // Reached only when no mode flag matched; `--ui-qa` is passed to `MainForm` as a flag.
        Application.Run(new MainForm(args.AsSpan().Contains("--ui-qa")));
    }
}
