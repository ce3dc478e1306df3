/*
 * Post & Compare from the main window against the results-site stand-in in stubs/ResultsSite,
 * started on a free port of this machine and named by RENRETRA_RESULTS_SITE. The test approves
 * the connection code on the site's page, as the user does in the browser.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace RenreTra.Tests;

/// <summary>
/// Each test sets up a site or none, hands Upload a browser step that plays the user's side, and
/// checks the status text, the uploaded address and the local copy that the window ends with.
/// </summary>
public class UploadJob
{
    /// <summary>
    /// Reads a private instance field of MainForm by name; a field that is not found makes the
    /// null-forgiving GetField result throw.
    /// </summary>
    static object? Field(MainForm form, string name) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);

    static string FreeAddress()
    {
        // Binding to port 0 lets the system pick an unused loopback port, which is read back and
        // then released so that the site, or nothing at all, can use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://localhost:" + port;
    }

    /// <summary>Mono's WinForms serves one UI thread a process, so every window of the tests opens on this one.</summary>
    static readonly Lazy<Control> uiThread = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        // The thread creates the control and forces its handle so that BeginInvoke can post to it,
        // signals, and only then runs the message loop. Being a background thread, it does not
        // keep the test process alive.
        new Thread(() => { marshal = new Control(); marshal.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true }.Start();
        ready.Wait();
        return marshal!;
    });

    /// <summary>Every address the app hands to the browser, one a line.</summary>
    static readonly string browserLog = Path.GetTempFileName();

    /// <summary>Shows the main window holding a result and runs its upload to the site while the browser step runs, then the given step on the window; returns the status text, the uploaded address and the local copy.</summary>
    static (string status, string? uploaded, string? local) Upload(string site, Func<Task> browser, Action<MainForm>? then = null)
    {
        Environment.SetEnvironmentVariable("RENRETRA_RESULTS_SITE", site);
        var script = Path.GetTempFileName();
        // The script appends its first argument to browserLog, and BROWSER is set to run it, so an
        // address opened this way is recorded instead of shown.
        File.WriteAllText(script, "echo \"$1\" >> \"" + browserLog + "\"\n");
        Environment.SetEnvironmentVariable("BROWSER", "sh " + script);
        // Carries the outcome, or the exception, from the UI thread back to the waiting test
        // thread.
        var outcome = new TaskCompletionSource<(string, string?, string?)>();
        MainForm? shown = null;
        uiThread.Value.BeginInvoke(new Action(() =>
        {
            // The form is also kept in shown, so that a timeout message can read its status label.
            var form = shown = new MainForm(false);
            var result = new RunResult { cpu = "Test processor", measurements = new Measurements { single_ops = 4e8, multi_ops = 8e8, memory_mbps = 20000, memory_tested_mb = 256 } };
            // Planting a result in the private field gives Upload something to post without
            // running a benchmark.
            typeof(MainForm).GetField("result", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, result);
            var accept = new System.Windows.Forms.Timer { Interval = 200 };
            // Every 200 ms, each open form titled "Post a private result" gets DialogResult.OK, as
            // if the user had confirmed it.
            accept.Tick += (_, _) => { foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Post a private result").ToList()) dialog.DialogResult = DialogResult.OK; };
            form.Shown += async (_, _) =>
            {
                accept.Start();
                try
                {
                    // The Upload task is started first and awaited only after the browser step,
                    // because the two must run together: the step supplies the approval that the
                    // upload is waiting for.
                    var upload = (Task)typeof(MainForm).GetMethod("Upload", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null)!;
                    await browser();
                    await upload;
                    then?.Invoke(form);
                    outcome.SetResult((((Label)Field(form, "status")!).Text, (string?)Field(form, "uploaded"), (string?)Field(form, "recoveryPath")));
                }
                catch (Exception error) { outcome.SetException(error); }
                // Reached after both success and failure, so the timer stops and the window closes
                // either way.
                accept.Dispose();
                form.Close();
            };
            form.Show();
        }));
        // The two-minute wait fails with the window's current status text, which shows where the
        // upload stopped.
        Assert.True(outcome.Task.Wait(TimeSpan.FromMinutes(2)), "upload did not end: " + ((Label)Field(shown!, "status")!).Text);
        return outcome.Task.Result;
    }

    [Fact]
    public void ApprovedUploadStoresTheLocalResult()
    {
        var site = FreeAddress();
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ResultsSite.exe");
        // The site gets its address as an argument; its standard output is redirected so that the
        // test can read the lines it prints.
        using var server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {site}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        using var client = new HttpClient();
        try
        {
            // The first line must contain "listening" before the upload starts, so that the site
            // is ready for it.
            Assert.Contains("listening", server.StandardOutput.ReadLine());
            var (status, uploaded, local) = Upload(site, async () =>
            {
                var line = await Task.Run(() => server.StandardOutput.ReadLine()!);
                // The code is the text after "code=": a line ending in "code=AB-CD" gives "AB-CD".
                var code = line.Substring(line.IndexOf("code=") + 5);
                // The page must show the code before the POST approves it, as the user would in
                // the browser.
                Assert.Contains(code, await client.GetStringAsync(site + "/connect?code=" + code));
                (await client.PostAsync(site + "/connect", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code }))).EnsureSuccessStatusCode();
            });
            Assert.StartsWith("Uploaded privately.", status);
            var stored = JsonSerializer.Deserialize<RunResult>(client.GetStringAsync(uploaded).Result);
            // The stored copy and the local copy are compared through their JSON serializations.
            Assert.Equal(JsonSerializer.Serialize(LocalRuns.Read(local!)), JsonSerializer.Serialize(stored));
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void UnreachableSiteKeepsTheLocalResult()
    {
        // Nothing listens on the fresh port, and the browser step does nothing.
        var (status, uploaded, _) = Upload(FreeAddress(), () => Task.CompletedTask);
        Assert.StartsWith("Upload could not finish", status);
        Assert.EndsWith("Your local result is still available.", status);
        Assert.Null(uploaded);
    }

    [Fact]
    public void OffSiteResultPageIsNotOpened()
    {
        var site = FreeAddress();
        // An HttpListener takes the site's place and answers three requests in order with fixed
        // JSON bodies.
        var listener = new HttpListener();
        listener.Prefixes.Add(site + "/");
        listener.Start();
        try
        {
            var (status, uploaded, _) = Upload(site, async () =>
            {
                // The third answer gives a result address on another host than the site.
                foreach (var answer in new[] { "{\"id\":\"1\",\"secret\":\"s\",\"code\":\"AB-CD\",\"verification_url\":\"" + site + "/connect\"}", "{\"status\":\"approved\"}", "{\"url\":\"http://elsewhere.example/runs/1\"}" })
                {
                    var context = await listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }, form =>
            {
                // After the upload, the window is switched to view 2 and its start button is
                // clicked, before the outcome is read.
                typeof(MainForm).GetMethod("SelectView", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [2]);
                ((Button)Field(form, "start")!).PerformClick();
            });
            Assert.StartsWith("Uploaded privately.", status);
            Assert.Equal("http://elsewhere.example/runs/1", uploaded);
            // The 3-second pause gives any late browser launch time to reach the log before it is
            // checked.
            Thread.Sleep(3000);
            // browserLog is shared by every test in the process, so only the off-site host is
            // checked for.
            Assert.DoesNotContain("elsewhere.example", File.ReadAllText(browserLog));
        }
        finally { listener.Close(); }
    }
}
