/*
 * Exercises the quarantine tab. App.Quarantine places files and index entries in the service's
 * data folder. The tab's Refresh button reloads the list, and each action selects a row and then
 * presses a button, as a user would.
 */
using System.IO;
using System.Linq;
using WinForms = System.Windows.Forms;
using Xunit;

namespace GalraTro.Tests;

[Collection("app")]
public sealed class QuarantineTests(App app)
{
    private WinForms.ListViewItem? Row(string name) =>
        app.On(() => app.Get<WinForms.ListView>("quarantineList").Items.Cast<WinForms.ListViewItem>().FirstOrDefault(i => i.Text == name));

    private void Refresh(params string[] names)
    {
        app.Press("Refresh", "Quarantine");
        // The wait covers the asynchronous reload; a name that is never listed times out after 40
        // seconds.
        App.WaitFor(() => names.All(name => Row(name) is not null));
    }

    private void Act(string name, string button)
    {
        app.On(() => Row(name)!.Selected = true);
        app.Press(button, "Quarantine");
    }

    [Fact]
    public void RefreshListsNameSizeTimeAndOriginalPath()
    {
        app.Quarantine("listed.exe", "12345");
        Refresh("listed.exe");
        string[] cells = app.On(() => Row("listed.exe")!.SubItems.Cast<WinForms.ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
        // The size column counts bytes, so five characters of content give 5.
        Assert.Equal("5", cells[1]);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", cells[2]);
        // The last column is the origin recorded in the index.
        Assert.Equal(app.Restored("listed.exe"), cells[3]);
    }

    [Fact]
    public void KeepRestoreAndDeletePostTheirVerbAndReloadTheList()
    {
        string Held(string name) => Path.Combine(app.Data, "quarantine", name);
        app.Quarantine("kept file.exe");
        app.Quarantine("restored.exe");
        app.Quarantine("deleted.exe");
        Refresh("kept file.exe", "restored.exe", "deleted.exe");

        Act("restored.exe", "Restore");
        App.WaitFor(() => Row("restored.exe") is null);
        Assert.True(File.Exists(app.Restored("restored.exe")));

        Act("deleted.exe", "Delete");
        App.WaitFor(() => Row("deleted.exe") is null);
        Assert.False(File.Exists(Held("deleted.exe")) || File.Exists(app.Restored("deleted.exe")));

        // With the held file gone, Keep fails and the form shows an explanatory box instead of
        // reloading.
        File.Delete(Held("kept file.exe"));
        Act("kept file.exe", "Keep");
        Assert.StartsWith("This action needs the small safe Python quarantine endpoint", app.CloseBox("Peldarex"));
        File.WriteAllText(Held("kept file.exe"), "x");
        Act("kept file.exe", "Keep");
        // Clearing the list first means the row's return proves a reload after Keep.
        app.On(() => app.Get<WinForms.ListView>("quarantineList").Items.Clear());
        App.WaitFor(() => Row("kept file.exe") is not null);
        Assert.True(File.Exists(Held("kept file.exe")));
        Assert.Empty(app.Boxes());
    }

    [Fact]
    public void AnActionWithoutASelectionShowsABox()
    {
        // Without a selection, Delete has no row to act on.
        app.On(() => app.Get<WinForms.ListView>("quarantineList").SelectedItems.Clear());
        app.Press("Delete", "Quarantine");
        Assert.Equal("Please select a quarantined file first.", app.CloseBox("Peldarex"));
    }
}
