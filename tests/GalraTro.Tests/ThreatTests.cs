/*
 * Tests the threats tab and the rules behind its alerts. The log file in the data folder feeds the
 * service, and refreshes list its events. The form's static and private helpers receive parsed
 * JSON by reflection, so small rows can reach each branch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using WinForms = System.Windows.Forms;
using Xunit;

namespace GalraTro.Tests;

[Collection("app")]
public sealed class ThreatTests(App app)
{
    /// <summary>
    /// Gives the root element that the form's helpers take.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void RefreshListsEventsWithoutHeartbeatsAndAlertsOncePerEvent()
    {
        // Only the high malware row alerted at startup, and its details come from metadata.path.
        Assert.Equal("Threat Detected\r\n\r\nSeverity: HIGH\r\n/tmp/evil.exe", app.StartupAlert);
        app.On(() => app.Get<WinForms.Control>("threatSummary").Text = "stale");
        app.Press("Refresh", "Threats");
        // The log has three rows, but the heartbeat is hidden, leaving 2.
        App.WaitFor(() => app.Text("threatSummary") == "Threat events: 2");
        string[][] rows = app.On(() => app.Get<WinForms.ListView>("threatList").Items.Cast<WinForms.ListViewItem>()
            .Select(i => i.SubItems.Cast<WinForms.ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray());
        Assert.Equal(new[] { "12:00:01", "low", "scan", "scan_started", "Full scan" }, rows[0]);
        // The malware row has no action, so its event type fills that cell.
        Assert.Equal(new[] { "12:00:02", "high", "malware", "malware", "/tmp/evil.exe" }, rows[1]);
        // Events already alerted at startup do not alert again.
        Assert.Empty(app.Boxes());
    }

    [Fact]
    public void TimerTicksWhileAnAlertIsOpenStartNoSecondRefresh()
    {
        string log = Path.Combine(app.Data, "threats.jsonl");
        string[] before = File.ReadAllLines(log);
        File.AppendAllLines(log, new[] { "{\"time\": \"12:00:04\", \"level\": \"high\"}", "{\"time\": \"12:00:05\", \"level\": \"critical\"}" });
        WinForms.Timer timer = app.Get<WinForms.Timer>("refreshTimer");
        // A 300 ms interval gives several ticks while the first alert stays open.
        app.On(() => { timer.Interval = 300; timer.Start(); });
        App.WaitFor(() => app.Boxes().Count);
        System.Threading.Thread.Sleep(1500);
        // One box after 1.5 s means the ticks during the open alert started no second refresh.
        Assert.Single(app.Boxes());
        Assert.Contains("HIGH", app.CloseBox("Peldarex Threat Detected"));
        // The second alert opens only after the first closes, in log order.
        Assert.Contains("CRITICAL", app.CloseBox("Peldarex Threat Detected"));
        app.On(() => { timer.Stop(); timer.Interval = 5000; });
        // Four events are listed: the two visible originals plus the two appended.
        App.WaitFor(() => app.On(() => app.Get<WinForms.ListView>("threatList").Items.Count == 4 && app.Text("threatSummary") == "Threat events: 4"));
        // Restoring the log keeps the startup rows for other tests.
        File.WriteAllLines(log, before);
    }

    [Fact]
    public void AlertRuleTakesRaisedLevelsOrBlockAndQuarantineActionsOnceRegardlessOfCase()
    {
        string? Alert(string row, string level)
        {
            // The empty invoke returns only once the posted call has finished or its modal box is
            // pumping messages, so the box count is settled.
            app.Later(() => App.Call(app.Form, "MaybeShowThreatPopup", Json(row), level));
            app.On(() => { });
            return app.Boxes().Count == 0 ? null : app.CloseBox("Peldarex Threat Detected");
        }
        // A low level still alerts when the action contains blocked in any case. With no details,
        // the text falls back to Security event.
        Assert.Equal("Threat Detected\r\n\r\nSeverity: LOW\r\nSecurity event", Alert("{\"time\":\"a\",\"action\":\"file_BLOCKED\"}", "low"));
        Assert.NotNull(Alert("{\"time\":\"b\",\"event_type\":\"quarantine_added\"}", "low"));
        // Medium is a raised level; repeating the same row alerts nothing, even with the level in
        // another case.
        Assert.NotNull(Alert("{\"time\":\"c\"}", "Medium"));
        Assert.Null(Alert("{\"time\":\"c\"}", "MEDIUM"));
        // A plain scan at low level raises nothing.
        Assert.Null(Alert("{\"time\":\"d\",\"action\":\"scan\"}", "low"));
    }

    [Fact]
    public void ThreatDetailsValueAndAsArrayFallBackInTheirOrder()
    {
        string Details(string row) => (string)App.Call(null, "ThreatDetails", Json(row))!;
        // details wins over message and source.
        Assert.Equal("d", Details("{\"details\":\"d\",\"message\":\"m\",\"source\":\"s\"}"));
        Assert.Equal("s", Details("{\"source\":\"s\"}"));
        // A blank message is skipped, and metadata's url comes before its reason.
        Assert.Equal("u", Details("{\"message\":\" \",\"metadata\":{\"url\":\"u\",\"reason\":\"r\"}}"));
        // Metadata that is not an object is ignored.
        Assert.Equal("Security event", Details("{\"metadata\":\"not an object\"}"));

        string Value(string name, string fallback) => (string)App.Call(null, "Value", Json("{\"s\":\"\",\"n\":1.50,\"t\":true,\"o\":{\"a\":[1]}}"), name, fallback)!;
        // Strings come back raw and other values as JSON text, so 1.50 keeps its zero; an absent
        // name gives the fallback.
        Assert.Equal(new[] { "", "1.50", "true", "{\"a\":[1]}", "fb" }, new[] { "s", "n", "t", "o", "absent" }.Select(n => Value(n, "fb")).ToArray());

        int Count(string root) => ((System.Collections.Generic.IEnumerable<JsonElement>)App.Call(null, "AsArray", Json(root))!).Count();
        // An array root is used as is; otherwise items is chosen before events even when empty,
        // and a non-array gives nothing.
        Assert.Equal(new[] { 2, 0, 1, 0 }, new[] { "[1,2]", "{\"items\":[],\"events\":[1]}", "{\"actions\":[1]}", "{\"events\":{}}" }.Select(Count).ToArray());
        // Reflection wraps the exception thrown for a number root.
        Assert.IsType<InvalidOperationException>(Assert.ThrowsAny<Exception>(() => Count("5")).InnerException);
    }
}
