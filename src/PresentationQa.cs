/*
 * Test harness started by `--presentation-qa` that runs `GpuBench` in direct-presentation mode
 * three times: one normal run, one cancelled after the first frame and one with an injected
 * `IOException`. Each mode gets a fresh `GpuView` and cancellation source. The frame callback
 * checks that no CPU bitmap was read back, counts frames, presents from the worker and checks the
 * HUD layout on the UI thread. Afterwards the view must be hidden and the owner still alive.
 * Evidence goes to `presentation-qa.json`, any failure goes to an error file with exit code 1, and
 * the owner is always closed so `Application.Run` returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenreTra;

internal static class PresentationQa
{
    public static void Run()
    {
        ApplicationConfiguration.Initialize();
        using Form owner = new() { Text = "RenreTra direct presentation QA", Size = new Size(780, 560) };
        owner.Shown += async (_, _) =>
        {
            try
            {
                List<object> evidence = new();
                foreach (string mode in new[] { "complete", "cancel", "failure" })
                {
                    using CancellationTokenSource stop = new();
                    using GpuView view = new(() => stop.Cancel(), () => "Actual DXGI flip presentation QA; software allowed, never ranked.", false, null);
                    view.Show(owner);
                    // The returned handle is passed to `GpuBench.Run` as the presentation target.
                    nint window = view.StartDirectPresentation();
                    int frames = 0;
                    bool caught = false;
                    Stopwatch started = Stopwatch.StartNew();
                    try
                    {
                        // `Task.Run` keeps the benchmark off the UI thread; `view.Invoke` marshals
                        // the HUD check back to the UI thread.
                        List<GpuResult> results = await Task.Run(() => GpuBench.Run(stop.Token, new Progress<string>(), true, frame =>
                        {
                            if (frame.Image is not null)
                                throw new Exception("Normal presentation must not read GPU pixels back to a CPU bitmap");
                            frames++;
                            view.PresentFromWorker(frame, stop.Token);
                            view.Invoke(new Action(view.AssertHudLayout));
                            // In cancel mode the token is cancelled after the first frame, so the
                            // run is expected to end in `OperationCanceledException`; in failure
                            // mode the first frame throws.
                            if (mode == "cancel") stop.Cancel();
                            if (mode == "failure") throw new IOException("Injected direct-presentation failure");
                        }, false, false, window, null));
                        // Reaching this line in cancel or failure mode is itself a failure; a
                        // normal run must yield exactly 2 results over 10 frames, each with
                        // positive rates and the expected scene.
                        if (mode != "complete" || results.Count != 2 || frames != 10
                            || results.Any(r => r.fps <= 0 || r.gpu_render_fps <= 0 || r.scene != "orbit-4"))
                            throw new Exception("Invalid direct presentation measurements");
                        using Bitmap screenshot = new(view.Width, view.Height);
                        Compat.CopyFromScreen(screenshot, view.Bounds);
                        screenshot.Save("gpu-direct-window.png");
                    }
                    catch (OperationCanceledException) when (mode == "cancel")
                    {
                        caught = true;
                    }
                    catch (IOException) when (mode == "failure")
                    {
                        caught = true;
                    }
                    finally
                    {
                        // The view is completed even on failure, and the check below then requires
                        // it to be hidden.
                        view.Complete();
                    }
                    if (mode != "complete" && !caught)
                        throw new Exception("Direct worker did not settle expected cancellation/failure");
                    if (!owner.Visible || owner.IsDisposed || view.Visible)
                        throw new Exception("Direct presentation damaged owner lifecycle");
                    evidence.Add(new { mode, frames, elapsed = started.Elapsed.TotalSeconds, ownerAlive = owner.Visible });
                }
                File.WriteAllText("presentation-qa.json", JsonSerializer.Serialize(evidence));
            }
            catch (Exception error)
            {
                File.WriteAllText("presentation-qa-error.txt", error.ToString());
                Environment.ExitCode = 1;
            }
            finally
            {
                // Closing the owner ends the message loop started by `Application.Run` below.
                owner.Close();
            }
        };
        Application.Run(owner);
    }
}
