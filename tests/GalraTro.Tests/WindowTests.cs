using System.Linq;
using WinForms = System.Windows.Forms;
using Xunit;

namespace GalraTro.Tests;

[Collection("app")]
public sealed class WindowTests(App app)
{
    [Fact]
    public void StartOpensTheWindowWithMenuHeaderTabsStatusBarAndTrayIcon()
    {
        Assert.Equal(new[] { "Dashboard", "Settings", "License", "Quarantine", "Threats" },
            app.On(() => app.Get<WinForms.TabControl>("tabs").TabPages.Cast<WinForms.TabPage>().Select(p => p.Name).ToArray()));
        Assert.Equal(new[] { "&File", "&View", "&Settings", "&Protection", "&Help" },
            app.On(() => app.Form.MainMenuStrip!.Items.Cast<WinForms.ToolStripItem>().Select(i => i.Text).ToArray()));
        Assert.Equal(new[] { "Dashboard", "Protection", "License", "Reports", "Settings" },
            app.On(() => App.Controls(app.Get<WinForms.Control>("clockText").Parent.Parent).OfType<WinForms.Button>().Select(b => b.Text).ToArray()));
        Assert.StartsWith("Status: ", app.Text("serviceStatus"));
        Assert.True(app.On(() => app.Form.Visible && app.Get<WinForms.NotifyIcon>("trayIcon").Visible));
    }
}
