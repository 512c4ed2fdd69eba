/*
 * Starts the program once for all tests as a user does: its entry point on a thread of its own,
 * with no service answering, so the form starts the service stand-in from service/ beside it. The
 * data folder is made here and handed to that service through PELDAREX_DATA. Tests drive the
 * form's own buttons, menus and tray entries on its thread and wait for what it shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using WinForms = System.Windows.Forms;
using Xunit;

namespace GalraTro.Tests;

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<App>
{
}

public sealed class App : IDisposable
{
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    public readonly string Data = Path.Combine(Path.GetTempPath(), "peldarex-tests-" + Guid.NewGuid().ToString("N"));
    public readonly WinForms.Form Form;
    /// <summary>Text of the one alert the threat log's high event raised while the program started.</summary>
    public readonly string StartupAlert;
    private readonly Thread ui;

    public App()
    {
        using (TcpClient probe = new())
        {
            try { probe.Connect("127.0.0.1", 5443); } catch (SocketException) { }
            if (probe.Connected) throw new InvalidOperationException("A service already answers on 127.0.0.1:5443; stop it before the tests.");
        }
        Directory.CreateDirectory(Path.Combine(Data, "quarantine"));
        File.WriteAllLines(Path.Combine(Data, "threats.jsonl"), new[]
        {
            "{\"time\": \"12:00:01\", \"level\": \"low\", \"action\": \"scan\", \"event_type\": \"scan_started\", \"details\": \"Full scan\"}",
            "{\"time\": \"12:00:02\", \"level\": \"high\", \"event_type\": \"malware\", \"metadata\": {\"path\": \"/tmp/evil.exe\"}}",
            "{\"time\": \"12:00:03\", \"level\": \"low\", \"event_type\": \"heartbeat\"}"
        });
        Environment.SetEnvironmentVariable("PELDAREX_DATA", Data);
        // Mono's file dialog opens on the desktop folder and stops on a box when that is missing.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Data);

        ui = new Thread(() => typeof(DashboardForm).Assembly.EntryPoint!.Invoke(null, null));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Form = WaitFor(() => WinForms.Application.OpenForms.OfType<DashboardForm>().FirstOrDefault());
        StartupAlert = CloseBox("Peldarex Threat Detected");
        // Tests refresh through the form's own buttons; only the timer's own test lets it run.
        On(() => Get<WinForms.Timer>("refreshTimer").Stop());
    }

    /// <summary>Puts a file into the service's quarantine, recording where it came from.</summary>
    public void Quarantine(string name, string content = "x")
    {
        string index = Path.Combine(Data, "quarantine.json");
        Dictionary<string, string> origins = File.Exists(index) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(index))! : new();
        origins[name] = Restored(name);
        File.WriteAllText(Path.Combine(Data, "quarantine", name), content);
        File.WriteAllText(index, JsonSerializer.Serialize(origins));
    }

    public string Restored(string name) => Path.Combine(Data, "restored", name);

    public T On<T>(Func<T> read) => (T)Form.Invoke(read);

    public void On(Action act) => Form.Invoke(act);

    /// <summary>Runs a user action without waiting for it, since it may open a modal box.</summary>
    public void Later(Action act) => Form.BeginInvoke(act);

    public T Get<T>(string field, object? owner = null) => (T)typeof(DashboardForm).GetField(field, Members)!.GetValue(owner ?? Form);

    public static object? Call(object? owner, string method, params object[] args) => typeof(DashboardForm).GetMethod(method, Members)!.Invoke(owner, args);

    /// <summary>
    /// Clicks a button on the given tab, selecting that tab first as a user would; without a tab, a
    /// header button, else a menu entry of the main window.
    /// </summary>
    public void Press(string text, string? tab = null) => Later(() =>
    {
        WinForms.TabControl tabs = Get<WinForms.TabControl>("tabs");
        if (tab is not null) tabs.SelectedTab = tabs.TabPages[tab];
        WinForms.Control scope = tab is null ? Get<WinForms.Control>("clockText").Parent.Parent : tabs.TabPages[tab];
        WinForms.Button? button = Controls(scope).OfType<WinForms.Button>().FirstOrDefault(b => b.Text == text);
        if (button is not null) button.PerformClick();
        else Items(Form.MainMenuStrip!.Items).First(i => i.Text == text).PerformClick();
    });

    /// <summary>Types a path into the open file dialog with this title and presses its Open button.</summary>
    public void ChooseFile(string title, string path)
    {
        WinForms.Form dialog = WaitFor(() => On(() => WinForms.Application.OpenForms.Cast<WinForms.Form>().FirstOrDefault(f => f.Text == title)));
        dialog.BeginInvoke(new Action(() =>
        {
            Controls(dialog).OfType<WinForms.ComboBox>().First(c => c.GetType() == typeof(WinForms.ComboBox) && c.DropDownStyle == WinForms.ComboBoxStyle.DropDown).Text = path;
            Controls(dialog).OfType<WinForms.Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
        }));
    }

    public void Tray(string text, WinForms.Form? form = null) => Later(() =>
        Get<WinForms.NotifyIcon>("trayIcon", form).ContextMenuStrip.Items.Cast<WinForms.ToolStripItem>().First(i => i.Text == text).PerformClick());

    public string Tab => On(() => Get<WinForms.TabControl>("tabs").SelectedTab.Name);

    public string Text(string field) => On(() => Get<WinForms.Control>(field).Text);

    /// <summary>Waits for the modal box with this caption, closes it and gives back its message.</summary>
    public string CloseBox(string caption)
    {
        WinForms.Form box = WaitFor(() => Boxes().FirstOrDefault(b => b.Text == caption));
        string text = (string)box.GetType().GetField("msgbox_text", Members)!.GetValue(box);
        box.BeginInvoke(new Action(box.Close));
        WaitFor(() => !Boxes().Contains(box));
        return text;
    }

    public List<WinForms.Form> Boxes() => On(() => WinForms.Application.OpenForms.Cast<WinForms.Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList());

    /// <summary>Opens another window of the program beside the first and closes its startup alert.</summary>
    public WinForms.Form SecondForm()
    {
        WinForms.Form form = On<WinForms.Form>(() => { DashboardForm f = new(); f.Show(); return f; });
        CloseBox("Peldarex Threat Detected");
        return form;
    }

    public static T WaitFor<T>(Func<T> probe, int seconds = 40)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                T value = probe();
                if (!EqualityComparer<T>.Default.Equals(value, default!)) return value;
            }
            catch (Exception) when (DateTime.UtcNow < end)
            {
            }
            if (DateTime.UtcNow > end) throw new TimeoutException("Nothing came within " + seconds + " s.");
            Thread.Sleep(50);
        }
    }

    public static IEnumerable<WinForms.Control> Controls(WinForms.Control parent) =>
        parent.Controls.Cast<WinForms.Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    private static IEnumerable<WinForms.ToolStripItem> Items(WinForms.ToolStripItemCollection items) =>
        items.Cast<WinForms.ToolStripItem>().SelectMany(i => new[] { i }.Concat(i is WinForms.ToolStripMenuItem m ? Items(m.DropDownItems) : []));

    public void Dispose()
    {
        Get<System.Diagnostics.Process?>("backendProcess")?.Kill();
        Later(() => Call(Form, "ExitDashboardAppOnly"));
        ui.Join(TimeSpan.FromSeconds(10));
        Directory.Delete(Data, true);
    }
}
