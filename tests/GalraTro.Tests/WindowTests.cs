/*
 * Checks the window's layout and every route for navigating, hiding, exiting and going fullscreen.
 * Navigate first selects the fourth tab and runs an action that usually posts a click. It then
 * waits for the form's thread to handle that click and reads the selected tab, so Quarantine as a
 * result means nothing moved.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;
using Xunit;

namespace GalraTro.Tests;

[Collection("app")]
public sealed class WindowTests(App app)
{
    private string Navigate(Action act)
    {
        // Index 3 is Quarantine, a tab none of these actions target.
        app.On(() => app.Get<WinForms.TabControl>("tabs").SelectedIndex = 3);
        act();
        // The empty invoke returns only after the posted action has run.
        app.On(() => { });
        return app.Tab;
    }

    [Fact]
    public void StartOpensTheWindowWithMenuHeaderTabsStatusBarAndTrayIcon()
    {
        Assert.Equal(new[] { "Dashboard", "Settings", "License", "Quarantine", "Threats" },
            app.On(() => app.Get<WinForms.TabControl>("tabs").TabPages.Cast<WinForms.TabPage>().Select(p => p.Name).ToArray()));
        Assert.Equal(new[] { "&File", "&View", "&Settings", "&Protection", "&Help" },
            app.On(() => app.Form.MainMenuStrip!.Items.Cast<WinForms.ToolStripItem>().Select(i => i.Text).ToArray()));
        // Header buttons sit under the clock label's grandparent, the same scope Press searches.
        Assert.Equal(new[] { "Dashboard", "Protection", "License", "Reports", "Settings" },
            app.On(() => App.Controls(app.Get<WinForms.Control>("clockText").Parent.Parent).OfType<WinForms.Button>().Select(b => b.Text).ToArray()));
        Assert.StartsWith("Status: ", app.Text("serviceStatus"));
        Assert.True(app.On(() => app.Form.Visible && app.Get<WinForms.NotifyIcon>("trayIcon").Visible));
    }

    [Fact]
    public void HeaderButtonsMenusAndTrayEntriesSelectTheirTab()
    {
        foreach ((string press, string tab) in new[] { ("Dashboard", "Dashboard"), ("Protection", "Threats"), ("License", "License"), ("Settings", "Settings"),
                     ("Open Dashboard", "Dashboard"), ("Open Settings", "Settings"), ("Open License", "License"), ("Open Protection", "Threats") })
        {
            Assert.Equal(tab, Navigate(() => app.Press(press)));
        }
        // The Threats tab has its own Dashboard button that leads back.
        Assert.Equal("Dashboard", Navigate(() => app.Press("Dashboard", "Threats")));

        app.On(app.Form.Hide);
        // Tray entries also show a hidden window and undo a minimized state.
        Assert.Equal("Threats", Navigate(() => app.Tray("Open Protection")));
        Assert.True(app.On(() => app.Form.Visible));
        app.On(() => app.Form.WindowState = WinForms.FormWindowState.Minimized);
        Assert.Equal("Settings", Navigate(() => app.Tray("Open Settings")));
        Assert.Equal(WinForms.FormWindowState.Normal, app.On(() => app.Form.WindowState));
        app.On(app.Form.Hide);
        WinForms.NotifyIcon tray = app.Get<WinForms.NotifyIcon>("trayIcon");
        // NotifyIcon raises DoubleClick from a protected method, reached here by reflection; a
        // double click opens the dashboard tab.
        Assert.Equal("Dashboard", Navigate(() => app.Later(() =>
            typeof(WinForms.NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, [EventArgs.Empty]))));
        Assert.True(app.On(() => app.Form.Visible));
    }

    [Fact]
    public void ReportsAboutAndPageMessagesSwitchTabs()
    {
        // Reports and About both land on the Dashboard tab.
        Assert.Equal("Dashboard", Navigate(() => app.Press("Reports")));
        Assert.Equal("Dashboard", Navigate(() => app.Press("Open About")));
        string Message(string json) => Navigate(() => app.On(() => App.Call(app.Form, "HandleDashboardMessage", json)));
        Assert.Equal("Settings", Message("{\"command\":\"openSettings\"}"));
        // Commands match without regard to case.
        Assert.Equal("Threats", Message("{\"command\":\"OPENPROTECTION\"}"));
        // An unknown command, a bare JSON string and text that is not JSON all leave the tab
        // unchanged.
        Assert.Equal("Quarantine", Message("{\"command\":\"openReports\"}"));
        Assert.Equal("Quarantine", Message("\"openSettings\""));
        Assert.Equal("Quarantine", Message("not json"));
    }

    [Fact]
    public async Task UserCloseHidesToTheTrayAndExitClosesForRealLeavingTheServiceRunning()
    {
        WinForms.Form second = app.SecondForm();
        WinForms.NotifyIcon tray = app.Get<WinForms.NotifyIcon>("trayIcon", second);
        // Form.Close reports a user closing, so the window hides to the tray instead of being
        // disposed.
        app.On(second.Close);
        Assert.False(app.On(() => second.Visible || second.IsDisposed));
        Assert.StartsWith("Dashboard is still available from the tray.", tray.BalloonTipText);

        app.Tray("Exit Dashboard App only", second);
        App.WaitFor(() => second.IsDisposed);
        // Exiting hides the tray icon.
        Assert.False(tray.Visible);
        // The form's HttpClient is disposed, yet the port still accepts connections, so the
        // service outlives the window.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => app.Get<System.Net.Http.HttpClient>("api", second).GetAsync("https://127.0.0.1:5443/"));
        using TcpClient service = new("127.0.0.1", 5443);
    }

    [Fact]
    public void ToggleFullscreenGoesBorderlessMaximizedWithoutMenuAndBack()
    {
        // Xvfb has no window manager to maximize a window, so only the border and menu are seen here.
        app.Press("Toggle Fullscreen");
        // Fullscreen drops the border and the menu; toggling back restores both along with the
        // normal state.
        App.WaitFor(() => app.On(() => app.Form.FormBorderStyle == WinForms.FormBorderStyle.None && !app.Form.MainMenuStrip!.Visible));
        app.Press("Toggle Fullscreen");
        App.WaitFor(() => app.On(() => app.Form.FormBorderStyle == WinForms.FormBorderStyle.Sizable && app.Form.WindowState == WinForms.FormWindowState.Normal && app.Form.MainMenuStrip!.Visible));
    }

    [Fact]
    public void ClockShowsTheTimeEverySecond()
    {
        string first = app.Text("clockText");
        Assert.Matches(@"^\d\d:\d\d:\d\d$", first);
        // Three seconds leave room for at least one one-second clock tick.
        App.WaitFor(() => app.Text("clockText") != first, 3);
    }
}
