/*
 * Covers how the form launches or reuses the service and keeps its views loaded. The tests read
 * the child process the form started and open a second window while the service answers. They also
 * kill the service to see the quiet not-connected state, then run each refresh trigger to confirm
 * every loader fills its field again.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;
using Xunit;

namespace GalraTro.Tests;

[Collection("app")]
public sealed class ServiceTests(App app)
{
    /// <summary>
    /// These are the fields the health, license and threat loaders fill; tests mark them stale and
    /// wait until all of them change.
    /// </summary>
    private static readonly string[] Loaded = ["healthText", "licenseBox", "threatSummary"];

    [Fact]
    public void StartLaunchesTheBundledServiceAndAnotherWindowReusesIt()
    {
        Process service = app.Get<Process>("backendProcess");
        Assert.False(service.HasExited);
        Assert.EndsWith(Path.Combine("service", "PeldarexService.exe"), service.StartInfo.FileName);
        // The service runs with ad hoc TLS on the loopback port that App checked was free.
        Assert.Equal("--ssl --adhoc --host 127.0.0.1 --port 5443", service.StartInfo.Arguments);

        WinForms.Form second = app.SecondForm();
        // The second window finds the service answering, so it starts nothing and holds no
        // process.
        Assert.Null(app.Get<Process?>("backendProcess", second));
        app.Tray("Exit Dashboard App only", second);
        App.WaitFor(() => second.IsDisposed);
    }

    /// <summary>
    /// The page text appears only after the form's certificate handler allows the service's ad hoc
    /// certificate; without that, the control shows the load error.
    /// </summary>
    [Fact]
    public void DashboardTabLoadsTheServicePageThroughTheLoopbackCertificateRule() =>
        App.WaitFor(() => app.On(() => app.Get<WinForms.Control>("webView").Controls[0].Text.Contains("id=\"reportsBtn\"")));

    [Fact]
    public void HealthFillsSettingsStatusBarAndVersionLine()
    {
        App.WaitFor(() => app.Text("serviceStatus") == "Status: ok");
        // Green marks ok; the stopped case expects a red tone.
        Assert.Equal(Color.FromArgb(130, 255, 160), app.On(() => app.Get<WinForms.Control>("serviceStatus").ForeColor));
        Assert.Contains("\n  \"version\": \"stand-in 1.0\"", app.Text("healthText"));
        Assert.EndsWith("| Python engine version: stand-in 1.0", app.Text("versionText"));
    }

    [Fact]
    public void AStoppedServiceShowsNotConnectedQuietlyUntilTheFormStartsItAgain()
    {
        Process old = app.Get<Process>("backendProcess");
        old.Kill();
        old.WaitForExit();
        WinForms.Timer timer = app.Get<WinForms.Timer>("refreshTimer");
        app.On(timer.Start);
        // Only timer ticks notice the dead service here, and the threat loader's message shows
        // that a round has run.
        App.WaitFor(() => app.Text("threatSummary") == "Threat API unavailable.");
        app.On(timer.Stop);
        Assert.Equal("Status: not connected", app.Text("serviceStatus"));
        Assert.Equal(Color.FromArgb(255, 145, 130), app.On(() => app.Get<WinForms.Control>("serviceStatus").ForeColor));
        Assert.EndsWith("| Python engine version: service unavailable", app.Text("versionText"));
        // A missing service is reported only in the labels, never in a box.
        Assert.Empty(app.Boxes());

        // The method is started on the form's thread and its task is polled until the new process
        // is running.
        Task start = app.On(() => (Task)App.Call(app.Form, "EnsureBackendAsync")!);
        App.WaitFor(() => start.IsCompleted);
        // A different Process object proves a fresh launch rather than the old handle.
        Assert.NotSame(old, app.Get<Process>("backendProcess"));
        app.Press("Refresh API", "Settings");
        App.WaitFor(() => app.Text("serviceStatus") == "Status: ok");
    }

    [Fact]
    public void TimerRefreshApiAndViewRefreshEachRunEveryLoaderAgain()
    {
        // Each trigger runs the same check. Refresh Dashboard is pressed with no tab, so it is
        // found as a header button or menu entry.
        foreach (string command in new[] { "timer", "Refresh API", "Refresh Dashboard" })
        {
            app.On(() => { foreach (string field in Loaded) app.Get<WinForms.Control>(field).Text = "stale"; });
            WinForms.Timer timer = app.Get<WinForms.Timer>("refreshTimer");
            if (command == "timer") app.On(timer.Start);
            else app.Press(command, command == "Refresh API" ? "Settings" : null);
            App.WaitFor(() => app.On(() => Loaded.All(field => app.Get<WinForms.Control>(field).Text != "stale")));
            // Stopping the timer keeps later tests in control of refreshes.
            app.On(timer.Stop);
        }
        Assert.Empty(app.Boxes());
    }
}
