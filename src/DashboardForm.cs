/*
 * Wraps a local HTTPS service on the loopback address in a desktop window. At load it checks the
 * service's health endpoint, starts a bundled service executable if that check fails, and then
 * embeds the service's web page in a WebView2 tab. Native tabs for settings, licence, quarantine
 * and threats are filled by polling JSON endpoints every five seconds through one shared
 * HttpClient, and the Value and AsArray helpers accept several field and container names. Licence
 * activation posts a code, licence import uploads a file, and quarantine actions post to a
 * per-file route before reloading the list. A close by the user only hides the window to the tray;
 * the explicit exit commands set a flag so that the next close disposes the timers, tray icon,
 * browser and client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;

namespace GalraTro;

/// <summary>
/// All work runs on the UI thread: every handler is an async lambda started by a WinForms event or
/// timer, so each await resumes on the form's synchronization context and may touch the controls
/// directly.
/// </summary>
internal sealed class DashboardForm : WinForms.Form
{
    /// <summary>
    /// Every REST call is ApiBase plus a path that starts with '/', for example ApiBase followed by
    /// '/api/health'; the port must match the --port argument passed when the service is launched.
    /// </summary>
    private const string ApiBase = "https://127.0.0.1:5443";
    /// <summary>
    /// Loaded once by the embedded browser; the trailing slash requests the service's root page.
    /// </summary>
    private const string DashboardUrl = "https://127.0.0.1:5443/";
    private readonly WebView2 webView = new();
    private readonly WinForms.TabControl tabs = new();
    private readonly WinForms.Label serviceStatus = new();
    private readonly WinForms.Label clockText = new();
    private readonly WinForms.Button headerVoiceButton = new();
    private readonly WinForms.Label healthText = new();
    private readonly WinForms.Label threatSummary = new();
    private readonly WinForms.Button voiceButton = new();
    private readonly WinForms.TextBox licenseCodeBox = new();
    private readonly WinForms.TextBox licenseDomainBox = new();
    private readonly WinForms.TextBox licenseBox = new();
    private readonly WinForms.Label versionText = new();
    private readonly WinForms.Label licenseActionText = new();
    private readonly WinForms.ListView quarantineList = new();
    private readonly WinForms.Button keepButton = new();
    private readonly WinForms.Button restoreButton = new();
    private readonly WinForms.Button deleteButton = new();
    private readonly WinForms.ListView threatList = new();
    /// <summary>
    /// Stays visible while the window is hidden, and its menu and double-click are the way back
    /// after a close to the tray.
    /// </summary>
    private readonly WinForms.NotifyIcon trayIcon = new();
    /// <summary>
    /// Once InitializeAsync has run, it fires every 5000 ms and starts a quiet RefreshAllAsync that
    /// shows no error boxes, unless a refresh is still running.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new();
    private readonly System.Windows.Forms.Timer clockTimer = new();
    /// <summary>
    /// Keys of threat events that already raised a message box during this run. It compares without
    /// regard to case, so the same event reported with different letter case alerts only once.
    /// </summary>
    private readonly HashSet<string> popupSeen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by every REST call; it is built with the loopback certificate rule and disposed only
    /// when the form really closes.
    /// </summary>
    private readonly HttpClient api;
    /// <summary>
    /// Set only when this form launched the service itself; EnsureBackendAsync uses it to notice an
    /// early exit while waiting. Closing the form does not stop this process.
    /// </summary>
    private Process? backendProcess;
    /// <summary>
    /// True while RefreshAllAsync runs, which may be long: a threat alert box or a slow request
    /// holds it. Timer ticks skip their refresh meanwhile.
    /// </summary>
    private bool refreshing;
    private bool voiceOn;
    private bool fullscreen;
    /// <summary>
    /// Set to true only by the explicit exit commands; while it is false, a close by the user hides
    /// the window instead of closing it.
    /// </summary>
    private bool allowExit;
    /// <summary>
    /// Border style and window state captured on entering fullscreen and restored on leaving it.
    /// </summary>
    private WinForms.FormBorderStyle previousBorderStyle = WinForms.FormBorderStyle.Sizable;
    private WinForms.FormWindowState previousWindowState = WinForms.FormWindowState.Normal;

    public DashboardForm()
    {
        api = CreateApiClient();
        Text = "Peldarex";
        Width = 1380;
        Height = 880;
        MinimumSize = new Size(1050, 700);
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        // Null when the icon file is missing or unreadable; ConfigureTrayIcon then uses the system
        // shield icon instead, so the tray icon has to be set up after this line.
        Icon = LoadIconSafely();
        ConfigureTrayIcon();

        // Tab pages are found later by their Name ('Dashboard', 'Settings', 'License',
        // 'Quarantine', 'Threats'), so these names must match the strings used by the navigation
        // handlers.
        tabs.Dock = WinForms.DockStyle.Fill;
        tabs.TabPages.Add(BuildDashboardTab());
        tabs.TabPages.Add(BuildSettingsTab());
        tabs.TabPages.Add(BuildLicenseTab());
        tabs.TabPages.Add(BuildQuarantineTab());
        tabs.TabPages.Add(BuildThreatsTab());

        // WinForms docks controls starting from the last one added. The menu, added last, takes
        // the top edge, the header sits below it, the status bar takes the bottom, and the tab
        // control, added first with Fill, gets the space that is left.
        Controls.Add(tabs);
        Controls.Add(BuildStatusBar());
        Controls.Add(BuildHeader());
        MainMenuStrip = BuildMenu();
        Controls.Add(MainMenuStrip);

        // Startup waits for Load so that the window handle exists before the browser and timers
        // start; the async lambda lets the window appear while the service is found or started.
        Load += async (_, _) => await InitializeAsync();
        FormClosing += (_, e) =>
        {
            // Only a close asked for by the user becomes hide-to-tray. Closes caused by system
            // shutdown, the task manager or Application.Exit fall through to the cleanup below
            // even while allowExit is false.
            if (!allowExit && e.CloseReason == WinForms.CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its controls alive, so the timers keep polling and
                // threat alerts still appear while the window is hidden.
                e.Cancel = true;
                Hide();
                trayIcon.BalloonTipTitle = "Peldarex";
                trayIcon.BalloonTipText = "Dashboard is still available from the tray. Protection continues in the background.";
                trayIcon.ShowBalloonTip(2500);
                return;
            }

            // The timers stop first so that no tick starts a request on a client that is about to
            // be disposed. The service process started by EnsureBackendAsync is left running.
            refreshTimer.Stop();
            clockTimer.Stop();
            trayIcon.Visible = false;
            trayIcon.Dispose();
            webView.Dispose();
            api.Dispose();
        };
    }

    /// <summary>
    /// Builds the single client used for REST calls. It allows TLS 1.2 or 1.3, skips the revocation
    /// list check, and gives each request an 8-second timeout, after which the call throws and the
    /// caller's catch reports the endpoint as unavailable.
    /// </summary>
    private static HttpClient CreateApiClient()
    {
        HttpClientHandler handler = new()
        {
            ClientCertificateOptions = ClientCertificateOption.Manual,
            CheckCertificateRevocationList = false,
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            ServerCertificateCustomValidationCallback = (request, _, _, _) =>
            {
                string host = request?.RequestUri?.Host ?? "";
                return host == "127.0.0.1" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            }
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>
    /// Any failure, from a missing file to a malformed icon, gives null instead of stopping the
    /// constructor.
    /// </summary>
    private static Icon? LoadIconSafely()
    {
        try
        {
            string iconPath = Path.Combine(AppContext.BaseDirectory, "BallTP.ico");
            return File.Exists(iconPath) ? new Icon(iconPath) : null;
        }
        catch
        {
            return null;
        }
    }

    private void ConfigureTrayIcon()
    {
        // Reuses the window icon when one loaded, otherwise the system shield icon.
        trayIcon.Icon = Icon ?? SystemIcons.Shield;
        trayIcon.Text = "Peldarex Protection";
        trayIcon.Visible = true;
        trayIcon.ContextMenuStrip = new WinForms.ContextMenuStrip();
        // Tray entries go through ShowNativeTab so that they also bring back a hidden or minimized
        // window; 'Open Protection' goes to the page named Threats.
        trayIcon.ContextMenuStrip.Items.Add("Open Dashboard", null, (_, _) => ShowNativeTab("Dashboard"));
        trayIcon.ContextMenuStrip.Items.Add("Open Protection", null, (_, _) => ShowNativeTab("Threats"));
        trayIcon.ContextMenuStrip.Items.Add("Open Settings", null, (_, _) => ShowNativeTab("Settings"));
        trayIcon.ContextMenuStrip.Items.Add(new WinForms.ToolStripSeparator());
        trayIcon.ContextMenuStrip.Items.Add("Exit Dashboard App only", null, (_, _) => ExitDashboardAppOnly());
        trayIcon.DoubleClick += (_, _) => ShowNativeTab("Dashboard");
    }

    /// <summary>
    /// Lets the form close for real by raising the flag that FormClosing checks; nothing here stops
    /// the background service.
    /// </summary>
    private void ExitDashboardAppOnly()
    {
        allowExit = true;
        Close();
    }

    /// <summary>
    /// Brings the window back from the tray or taskbar and selects a tab by its Name; an unknown
    /// name leaves the current tab selected.
    /// </summary>
    private void ShowNativeTab(string tabName)
    {
        // Minimized is cleared first so that the window reappears at normal size instead of
        // staying minimized.
        if (WindowState == WinForms.FormWindowState.Minimized)
        {
            WindowState = WinForms.FormWindowState.Normal;
        }

        Show();
        Activate();
        if (tabs.TabPages.ContainsKey(tabName))
        {
            tabs.SelectedTab = tabs.TabPages[tabName];
        }
    }

    /// <summary>
    /// Builds the menu bar. Unlike the tray entries, these entries only switch tabs and never call
    /// Show, because the menu can be used only while the window is visible.
    /// </summary>
    private WinForms.MenuStrip BuildMenu()
    {
        WinForms.MenuStrip menu = new();
        WinForms.ToolStripMenuItem file = new("&File");
        file.DropDownItems.Add("Open Dashboard", null, (_, _) => tabs.SelectedTab = tabs.TabPages["Dashboard"]);
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        file.DropDownItems.Add("Exit Dashboard App only", null, (_, _) => ExitDashboardAppOnly());

        WinForms.ToolStripMenuItem view = new("&View");
        // A manual refresh passes true so that every failing endpoint shows an error box, unlike
        // the quiet timer refresh.
        view.DropDownItems.Add("Refresh Dashboard", null, async (_, _) => await RefreshAllAsync(true));
        view.DropDownItems.Add("Toggle Fullscreen", null, (_, _) => ToggleFullscreen());

        WinForms.ToolStripMenuItem settings = new("&Settings");
        settings.DropDownItems.Add("Open Settings", null, (_, _) => tabs.SelectedTab = tabs.TabPages["Settings"]);
        settings.DropDownItems.Add("Open License", null, (_, _) => tabs.SelectedTab = tabs.TabPages["License"]);

        WinForms.ToolStripMenuItem protection = new("&Protection");
        protection.DropDownItems.Add("Open Protection", null, (_, _) => tabs.SelectedTab = tabs.TabPages["Threats"]);

        WinForms.ToolStripMenuItem help = new("&Help");
        help.DropDownItems.Add("Open About", null, async (_, _) =>
        {
            tabs.SelectedTab = tabs.TabPages["Dashboard"];
            await ExecuteDashboardScriptAsync("document.querySelector('[data-info=\"about\"]')?.click();");
        });
        menu.Items.AddRange(new[] { file, view, settings, protection, help });
        return menu;
    }

    /// <summary>
    /// The serviceStatus field is itself the bar, so EnsureBackendAsync and LoadHealthAsync change
    /// this label's text and color directly.
    /// </summary>
    private WinForms.Control BuildStatusBar()
    {
        serviceStatus.Dock = WinForms.DockStyle.Bottom;
        serviceStatus.Height = 28;
        serviceStatus.Padding = new WinForms.Padding(10, 0, 0, 0);
        serviceStatus.TextAlign = ContentAlignment.MiddleLeft;
        serviceStatus.Text = "Status: checking...";
        serviceStatus.BackColor = Color.FromArgb(8, 19, 32);
        serviceStatus.ForeColor = Color.LightSteelBlue;
        return serviceStatus;
    }

    /// <summary>
    /// Builds the top bar from a brand label, a row of navigation buttons and the clock on the
    /// right. Brand is added last, so it is docked first at the far left, and nav sits beside it.
    /// </summary>
    private WinForms.Control BuildHeader()
    {
        WinForms.Panel header = new()
        {
            Dock = WinForms.DockStyle.Top,
            Height = 58,
            BackColor = Color.FromArgb(2, 7, 17),
            Padding = new WinForms.Padding(18, 8, 18, 8)
        };

        WinForms.Label brand = new()
        {
            Text = "Peldarex",
            AutoSize = false,
            Width = 220,
            Dock = WinForms.DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(0, 200, 255),
            Font = new Font(Font.FontFamily, 16, FontStyle.Bold)
        };

        WinForms.FlowLayoutPanel nav = new()
        {
            Dock = WinForms.DockStyle.Left,
            AutoSize = true,
            FlowDirection = WinForms.FlowDirection.LeftToRight,
            Padding = new WinForms.Padding(8, 1, 0, 0)
        };
        // The Protection button opens the page named Threats. The Reports handler is async and so
        // binds to the Func<Task> overload.
        nav.Controls.Add(MakeNavButton("Dashboard", () => tabs.SelectedTab = tabs.TabPages["Dashboard"]));
        nav.Controls.Add(MakeNavButton("Protection", () => tabs.SelectedTab = tabs.TabPages["Threats"]));
        nav.Controls.Add(MakeNavButton("License", () => tabs.SelectedTab = tabs.TabPages["License"]));
        // Switches to the browser tab first and then asks the page to click its reports button;
        // nothing happens if the browser is not ready or the button is absent.
        nav.Controls.Add(MakeNavButton("Reports", async () =>
        {
            tabs.SelectedTab = tabs.TabPages["Dashboard"];
            await ExecuteDashboardScriptAsync("document.getElementById('reportsBtn')?.click();");
        }));
        nav.Controls.Add(MakeNavButton("Settings", () => tabs.SelectedTab = tabs.TabPages["Settings"]));

        WinForms.FlowLayoutPanel actions = new()
        {
            Dock = WinForms.DockStyle.Right,
            AutoSize = true,
            FlowDirection = WinForms.FlowDirection.LeftToRight,
            Padding = new WinForms.Padding(0, 1, 0, 0)
        };

        // AutoSize is off, so the label keeps a fixed width and the header does not reflow as the
        // time text changes every second.
        clockText.AutoSize = false;
        clockText.Width = 112;
        clockText.Height = 36;
        clockText.TextAlign = ContentAlignment.MiddleCenter;
        clockText.ForeColor = Color.WhiteSmoke;
        clockText.Font = new Font(Font.FontFamily, 10, FontStyle.Bold);
        actions.Controls.Add(clockText);

        header.Controls.Add(actions);
        header.Controls.Add(nav);
        header.Controls.Add(brand);
        return header;
    }

    /// <summary>
    /// Two overloads accept either a plain action or an async one. An async lambda binds to the
    /// Func&lt;Task&gt; form, so its task is awaited inside the click handler instead of running as
    /// async void.
    /// </summary>
    private WinForms.Button MakeNavButton(string text, Action action)
    {
        WinForms.Button button = new()
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(122, 36),
            Height = 36,
            Padding = new WinForms.Padding(12, 0, 12, 0)
        };
        // Protection and Settings get the accent style, chosen by the button text; renaming either
        // label removes the accent.
        StyleButton(button, text == "Protection" || text == "Settings");
        button.Click += (_, _) => action();
        return button;
    }

    private WinForms.Button MakeNavButton(string text, Func<Task> action)
    {
        WinForms.Button button = new()
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(122, 36),
            Height = 36,
            Padding = new WinForms.Padding(12, 0, 12, 0)
        };
        StyleButton(button, text == "Protection" || text == "Settings");
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Only configures the browser control here; its engine starts later in
    /// InitializeDashboardAsync.
    /// </summary>
    private WinForms.TabPage BuildDashboardTab()
    {
        WinForms.TabPage page = new("Dashboard") { Name = "Dashboard" };
        webView.Dock = WinForms.DockStyle.Fill;
        // Creation properties must be set before EnsureCoreWebView2Async runs; the browser profile
        // is kept under the per-user local application data folder.
        webView.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldarex", "DashboardWebView")
        };
        page.Controls.Add(webView);
        return page;
    }

    private WinForms.TabPage BuildSettingsTab()
    {
        WinForms.TabPage page = new("Settings") { Name = "Settings", BackColor = Color.FromArgb(4, 13, 24) };
        WinForms.FlowLayoutPanel panel = BuildPanel();

        // Later replaced by the indented JSON of the health reply or by an unavailable message.
        healthText.AutoSize = true;
        healthText.ForeColor = Color.WhiteSmoke;
        healthText.Font = new Font(Font.FontFamily, 11, FontStyle.Regular);
        healthText.Text = "Health: checking...";

        WinForms.Button refresh = new() { Text = "Refresh API", Width = 140, Height = 38 };
        StyleButton(refresh);
        refresh.Click += async (_, _) => await RefreshAllAsync(true);

        panel.Controls.Add(LabelTitle("Native Controls"));
        panel.Controls.Add(healthText);
        panel.Controls.Add(refresh);
        page.Controls.Add(panel);
        return page;
    }

    /// <summary>
    /// Every button here reads from or posts to a licence endpoint and reports the outcome in
    /// licenseActionText; licenseBox shows the last status JSON or server reply.
    /// </summary>
    private WinForms.TabPage BuildLicenseTab()
    {
        WinForms.TabPage page = new("License") { Name = "License", BackColor = Color.FromArgb(4, 13, 24) };
        WinForms.FlowLayoutPanel panel = BuildPanel();

        versionText.AutoSize = true;
        versionText.ForeColor = Color.LightSteelBlue;
        versionText.Font = new Font(Font.FontFamily, 10, FontStyle.Bold);
        // Shows the local GUI version with a placeholder for the service version until the first
        // health reply fills it in.
        versionText.Text = BuildLocalVersionText("checking...");

        licenseBox.Multiline = true;
        licenseBox.ReadOnly = true;
        licenseBox.ScrollBars = WinForms.ScrollBars.Vertical;
        licenseBox.Width = 760;
        licenseBox.Height = 320;
        licenseBox.BackColor = Color.FromArgb(8, 19, 32);
        licenseBox.ForeColor = Color.WhiteSmoke;
        licenseBox.Text = "Loading license...";

        licenseCodeBox.Width = 350;
        licenseCodeBox.Height = 30;
        // Letters are upper-cased as they are entered, so the code sent for activation is upper
        // case.
        licenseCodeBox.CharacterCasing = WinForms.CharacterCasing.Upper;
        new WinForms.ToolTip().SetToolTip(licenseCodeBox, "RALVOTOR-XXXXXX-XXXXXX-XXXXXX");
        licenseCodeBox.BackColor = Color.FromArgb(8, 19, 32);
        licenseCodeBox.ForeColor = Color.WhiteSmoke;

        licenseDomainBox.Width = 260;
        licenseDomainBox.Height = 30;
        new WinForms.ToolTip().SetToolTip(licenseDomainBox, "optional-domain.com");
        licenseDomainBox.BackColor = Color.FromArgb(8, 19, 32);
        licenseDomainBox.ForeColor = Color.WhiteSmoke;

        WinForms.Button activate = new() { Text = "Activate Online", Width = 150, Height = 38 };
        StyleButton(activate, true);
        activate.Click += async (_, _) => await ActivateLicenseCodeAsync();

        WinForms.Button update = new() { Text = "Import License File", Width = 155, Height = 38 };
        StyleButton(update);
        update.Click += async (_, _) => await UpdateLicenseAsync();

        WinForms.Button openFolder = new() { Text = "Open License Folder", Width = 170, Height = 38 };
        StyleButton(openFolder);
        openFolder.Click += async (_, _) => await OpenLicenseFolderAsync();

        WinForms.Button refresh = new() { Text = "Refresh", Width = 110, Height = 38 };
        StyleButton(refresh);
        refresh.Click += async (_, _) => await LoadLicenseAsync(true);

        // WrapContents lets the labels, both boxes and the button move onto a second line when the
        // page is narrow.
        WinForms.FlowLayoutPanel activationRow = new() { AutoSize = true, FlowDirection = WinForms.FlowDirection.LeftToRight, WrapContents = true };
        activationRow.Controls.AddRange(new WinForms.Control[] { MakeSmallLabel("License code"), licenseCodeBox, MakeSmallLabel("Domain"), licenseDomainBox, activate });

        WinForms.FlowLayoutPanel actions = new() { AutoSize = true, FlowDirection = WinForms.FlowDirection.LeftToRight };
        actions.Controls.AddRange(new WinForms.Control[] { update, openFolder, refresh });

        licenseActionText.AutoSize = true;
        licenseActionText.ForeColor = Color.LightSteelBlue;
        licenseActionText.Font = new Font(Font.FontFamily, 10, FontStyle.Regular);
        licenseActionText.Text = "License status is loaded from the Python protection service.";

        panel.Controls.Add(LabelTitle("License"));
        panel.Controls.Add(versionText);
        panel.Controls.Add(activationRow);
        panel.Controls.Add(actions);
        panel.Controls.Add(licenseActionText);
        panel.Controls.Add(licenseBox);
        page.Controls.Add(panel);
        return page;
    }

    private WinForms.TabPage BuildQuarantineTab()
    {
        WinForms.TabPage page = new("Quarantine") { Name = "Quarantine", BackColor = Color.FromArgb(4, 13, 24) };
        WinForms.FlowLayoutPanel panel = BuildPanel();

        quarantineList.Width = 920;
        quarantineList.Height = 410;
        quarantineList.View = WinForms.View.Details;
        quarantineList.FullRowSelect = true;
        // Only one row can be selected, and the action buttons act on that row.
        quarantineList.MultiSelect = false;
        quarantineList.BackColor = Color.FromArgb(8, 19, 32);
        quarantineList.ForeColor = Color.WhiteSmoke;
        quarantineList.Columns.Add("Name", 430);
        quarantineList.Columns.Add("Size", 120);
        quarantineList.Columns.Add("Modified", 220);
        quarantineList.Columns.Add("Path", 460);

        keepButton.Text = "Keep";
        restoreButton.Text = "Restore";
        deleteButton.Text = "Delete";
        // The three action buttons share size and style; only Restore gets the accent.
        foreach (WinForms.Button button in new[] { keepButton, restoreButton, deleteButton })
        {
            button.Width = 120;
            button.Height = 36;
            StyleButton(button, button == restoreButton);
        }
        // Each button passes its verb, which becomes the last segment of the quarantine route.
        keepButton.Click += async (_, _) => await QuarantineActionAsync("keep");
        restoreButton.Click += async (_, _) => await QuarantineActionAsync("restore");
        deleteButton.Click += async (_, _) => await QuarantineActionAsync("delete");

        WinForms.Button refresh = new() { Text = "Refresh", Width = 120, Height = 36 };
        StyleButton(refresh);
        refresh.Click += async (_, _) => await LoadQuarantineAsync(true);

        WinForms.FlowLayoutPanel actions = new() { AutoSize = true, FlowDirection = WinForms.FlowDirection.LeftToRight };
        actions.Controls.AddRange(new WinForms.Control[] { keepButton, restoreButton, deleteButton, refresh });

        panel.Controls.Add(LabelTitle("Quarantine"));
        panel.Controls.Add(quarantineList);
        panel.Controls.Add(actions);
        page.Controls.Add(panel);
        return page;
    }

    private WinForms.TabPage BuildThreatsTab()
    {
        WinForms.TabPage page = new("Threats") { Name = "Threats", BackColor = Color.FromArgb(4, 13, 24) };
        WinForms.FlowLayoutPanel panel = BuildPanel();

        threatSummary.AutoSize = true;
        threatSummary.ForeColor = Color.WhiteSmoke;
        threatSummary.Text = "Threats: checking...";

        threatList.Width = 980;
        threatList.Height = 460;
        threatList.View = WinForms.View.Details;
        threatList.FullRowSelect = true;
        threatList.BackColor = Color.FromArgb(8, 19, 32);
        threatList.ForeColor = Color.WhiteSmoke;
        threatList.Columns.Add("Time", 150);
        threatList.Columns.Add("Level", 90);
        threatList.Columns.Add("Action", 130);
        threatList.Columns.Add("Event", 190);
        threatList.Columns.Add("Details", 520);

        WinForms.Button dashboardButton = new() { Text = "Dashboard", Width = 120, Height = 36 };
        StyleButton(dashboardButton, true);
        dashboardButton.Click += (_, _) => tabs.SelectedTab = tabs.TabPages["Dashboard"];

        WinForms.Button refresh = new() { Text = "Refresh", Width = 120, Height = 36 };
        StyleButton(refresh);
        refresh.Click += async (_, _) => await LoadThreatsAsync(true);

        WinForms.FlowLayoutPanel actions = new() { AutoSize = true, FlowDirection = WinForms.FlowDirection.LeftToRight };
        actions.Controls.AddRange(new WinForms.Control[] { dashboardButton, refresh });

        panel.Controls.Add(LabelTitle("Threat Monitor"));
        panel.Controls.Add(actions);
        panel.Controls.Add(threatSummary);
        panel.Controls.Add(threatList);
        page.Controls.Add(panel);
        return page;
    }

    /// <summary>
    /// Vertical, non-wrapping, scrolling panel shared by the native tabs: controls stack from top
    /// to bottom, and the page scrolls when they are taller than it.
    /// </summary>
    private static WinForms.FlowLayoutPanel BuildPanel() => new()
    {
        Dock = WinForms.DockStyle.Fill,
        AutoScroll = true,
        FlowDirection = WinForms.FlowDirection.TopDown,
        WrapContents = false,
        Padding = new WinForms.Padding(24),
        BackColor = Color.FromArgb(4, 13, 24)
    };

    private WinForms.Label LabelTitle(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Color.FromArgb(0, 200, 255),
        Font = new Font(Font.FontFamily, 16, FontStyle.Bold),
        Margin = new WinForms.Padding(0, 0, 0, 14)
    };

    private WinForms.Label MakeSmallLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Color.LightSteelBlue,
        Font = new Font(Font.FontFamily, 10, FontStyle.Bold),
        Margin = new WinForms.Padding(0, 8, 6, 0)
    };

    /// <summary>
    /// Applies the flat dark theme; accent changes the border and background to the highlight
    /// colors. The font family comes from the system message box font and falls back to generic
    /// sans serif when that is unavailable.
    /// </summary>
    private static void StyleButton(WinForms.Button button, bool accent = false)
    {
        button.FlatStyle = WinForms.FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = accent ? Color.FromArgb(0, 200, 255) : Color.FromArgb(35, 70, 100);
        button.BackColor = accent ? Color.FromArgb(4, 45, 70) : Color.FromArgb(8, 19, 32);
        button.ForeColor = Color.WhiteSmoke;
        FontFamily baseFamily = SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif;
        button.Font = new Font(baseFamily, 9, FontStyle.Bold);
        // Must be off, or the visual style would paint over the custom BackColor.
        button.UseVisualStyleBackColor = false;
        button.Cursor = WinForms.Cursors.Hand;
    }

    /// <summary>
    /// Order matters: the service is confirmed or started before the browser navigates to it, and
    /// the timers start only afterwards so that their first ticks find it. The last call fills
    /// every tab at once instead of waiting five seconds.
    /// </summary>
    private async Task InitializeAsync()
    {
        await EnsureBackendAsync();
        await InitializeDashboardAsync();
        refreshTimer.Interval = 5000;
        // Timer refreshes pass false so that a stopped service does not raise an error box every
        // five seconds. The tick handler is wired here only once, because Load runs once.
        refreshTimer.Tick += async (_, _) => { if (!refreshing) await RefreshAllAsync(false); };
        refreshTimer.Start();
        clockTimer.Interval = 1000;
        clockTimer.Tick += (_, _) => UpdateClock();
        clockTimer.Start();
        // Draws the clock at once instead of leaving it blank for the first second.
        UpdateClock();
        await RefreshAllAsync(false);
    }

    /// <summary>
    /// Leaves a service that already answers alone. Otherwise it finds the bundled executable,
    /// starts it hidden with HTTPS on the same loopback host and port as ApiBase, and polls health
    /// once a second for up to 24 tries.
    /// </summary>
    private async Task EnsureBackendAsync()
    {
        serviceStatus.Text = "Status: checking...";
        // A service that already answers is reused, and no process is launched.
        if (await IsServiceHealthyAsync()) return;

        string? backend = FindBackendExecutable();
        if (backend is null)
        {
            serviceStatus.Text = "Status: service not found";
            serviceStatus.ForeColor = Color.FromArgb(255, 145, 130);
            return;
        }

        try
        {
            serviceStatus.Text = "Status: starting...";
            backendProcess = Process.Start(new ProcessStartInfo
            {
                FileName = backend,
                Arguments = "--ssl --adhoc --host 127.0.0.1 --port 5443",
                WorkingDirectory = Path.GetDirectoryName(backend) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // The wait lasts at least 24 seconds and longer when health requests hang until the
            // 8-second timeout. On success it returns quietly, and the later health load updates
            // the status line.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                await Task.Delay(1000);
                if (await IsServiceHealthyAsync()) return;
                // An early exit ends the wait and shows the exit code, for example 'Status:
                // service exited (1)'.
                if (backendProcess is not null && backendProcess.HasExited)
                {
                    serviceStatus.Text = $"Status: service exited ({backendProcess.ExitCode})";
                    serviceStatus.ForeColor = Color.FromArgb(255, 145, 130);
                    return;
                }
            }
            // Running out of tries is not treated as an error: the color is left as it is, and the
            // timer refresh shows the health status once the service answers.
            serviceStatus.Text = "Status: still starting";
        }
        catch (Exception ex)
        {
            // Reached when the executable cannot be launched. The user gets a box with the reason,
            // and the dashboard still tries to load.
            serviceStatus.Text = "Status: start failed";
            serviceStatus.ForeColor = Color.FromArgb(255, 145, 130);
            WinForms.MessageBox.Show($"Peldarex could not start the local protection service.\r\n\r\n{ex.Message}", "Peldarex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Any 2xx reply counts as healthy; a timeout, refused connection or rejected certificate
    /// returns false instead of throwing.
    /// </summary>
    private async Task<bool> IsServiceHealthyAsync()
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, $"{ApiBase}/api/health");
            using HttpResponseMessage res = await api.SendAsync(request);
            return res.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks first in a service folder beside the application folder, one level up, and then in a
    /// service folder inside it. It returns the first path that exists, or null.
    /// </summary>
    private static string? FindBackendExecutable()
    {
        string[] candidates =
        [
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "service", "PeldarexService.exe")),
            Path.Combine(AppContext.BaseDirectory, "service", "PeldarexService.exe")
        ];
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Local time in 24-hour form, for example 14:05:09.
    /// </summary>
    private void UpdateClock() => clockText.Text = DateTime.Now.ToString("HH:mm:ss");

    /// <summary>
    /// Starts the browser engine, lets it load the loopback page despite certificate errors, turns
    /// off the page's context menu and dev tools, and sends page messages to HandleDashboardMessage
    /// before navigating.
    /// </summary>
    private async Task InitializeDashboardAsync()
    {
        try
        {
            await webView.EnsureCoreWebView2Async();
            // Registered before Navigate so that the first request already uses it. For loopback
            // hosts the certificate error is always allowed; any other host keeps the default
            // handling.
            webView.CoreWebView2.ServerCertificateErrorDetected += (_, e) =>
            {
                if (Uri.TryCreate(e.RequestUri, UriKind.Absolute, out Uri? uri) && (uri.Host == "127.0.0.1" || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
                {
                    e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                }
            };
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Messages posted from the page arrive here as JSON text.
            webView.CoreWebView2.WebMessageReceived += (_, e) => HandleDashboardMessage(e.WebMessageAsJson);
            webView.CoreWebView2.Navigate(DashboardUrl);
        }
        catch (Exception ex)
        {
            WinForms.MessageBox.Show($"Peldarex could not open the embedded dashboard.\r\n\r\n{ex.Message}", "Peldarex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs the loaders one after another. Each loader catches its own failures, so an unreachable
    /// endpoint does not stop the later ones, but each may add its own 8-second timeout.
    /// </summary>
    private async Task RefreshAllAsync(bool showErrors)
    {
        refreshing = true;
        await LoadHealthAsync(showErrors);
        await LoadVoiceAsync(showErrors);
        await LoadLicenseAsync(showErrors);
        await LoadQuarantineAsync(showErrors);
        await LoadThreatsAsync(showErrors);
        refreshing = false;
    }

    /// <summary>
    /// Acts only on an object with a command field: 'openSettings' and 'openProtection', in any
    /// case, switch tabs, and any other command is ignored. A message that is not an object makes
    /// the property lookup throw, and the empty catch drops it.
    /// </summary>
    private void HandleDashboardMessage(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            string command = Value(doc.RootElement, "command");
            if (command.Equals("openSettings", StringComparison.OrdinalIgnoreCase))
            {
                tabs.SelectedTab = tabs.TabPages["Settings"];
            }
            else if (command.Equals("openProtection", StringComparison.OrdinalIgnoreCase))
            {
                tabs.SelectedTab = tabs.TabPages["Threats"];
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Missing fields get defaults: status is 'ok', and version comes from 'version', then
    /// 'app_version', then 'unknown'. For example, {"status":"degraded"} shows 'Status: degraded'
    /// and service version 'unknown'.
    /// </summary>
    private async Task LoadHealthAsync(bool showErrors)
    {
        try
        {
            using JsonDocument doc = await GetJsonAsync("/api/health");
            JsonElement root = doc.RootElement;
            string status = Value(root, "status", "ok");
            string version = Value(root, "version", Value(root, "app_version", "unknown"));
            serviceStatus.Text = $"Status: {status}";
            // Any successful reply, whatever its status text, turns the status line green.
            serviceStatus.ForeColor = Color.FromArgb(130, 255, 160);
            healthText.Text = PrettyJson(root);
            versionText.Text = BuildLocalVersionText(version);
        }
        catch (Exception ex)
        {
            // On failure, the version line on the licence tab also says the service is
            // unavailable.
            serviceStatus.Text = "Status: not connected";
            serviceStatus.ForeColor = Color.FromArgb(255, 145, 130);
            healthText.Text = "Health API unavailable. Protection may still be starting.";
            versionText.Text = BuildLocalVersionText("service unavailable");
            if (showErrors) ShowApiError("/api/health", ex);
        }
    }

    private async Task LoadVoiceAsync(bool showErrors)
    {
        await Task.CompletedTask;
        voiceOn = false;
    }

    private async Task SetVoiceAsync(bool enabled)
    {
        await Task.CompletedTask;
        voiceOn = false;
    }

    /// <summary>
    /// Replaces the licence box with the indented status JSON; when showErrors is false, a failure
    /// only changes the two texts.
    /// </summary>
    private async Task LoadLicenseAsync(bool showErrors)
    {
        try
        {
            using JsonDocument doc = await GetJsonAsync("/api/license/status");
            licenseBox.Text = PrettyJson(doc.RootElement);
            licenseActionText.Text = "License status refreshed.";
        }
        catch (Exception ex)
        {
            licenseBox.Text = "License API unavailable.";
            licenseActionText.Text = "License API unavailable.";
            if (showErrors) ShowApiError("/api/license/status", ex);
        }
    }

    /// <summary>
    /// Uploads the chosen file as multipart form data under the field name 'file' with its original
    /// file name, then shows the server's reply and reloads the status.
    /// </summary>
    private async Task UpdateLicenseAsync()
    {
        using WinForms.OpenFileDialog dialog = new()
        {
            Title = "Select Peldarex license file",
            Filter = "Alvefen license (*.alvefen;*.json)|*.alvefen;*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // Cancelling the dialog returns before any request is made.
        if (dialog.ShowDialog(this) != WinForms.DialogResult.OK) return;

        try
        {
            licenseActionText.Text = "Updating license...";
            // The stream stays open until the method ends, because StreamContent reads from it
            // while PostAsync sends the request.
            using FileStream stream = File.OpenRead(dialog.FileName);
            using MultipartFormDataContent content = new();
            content.Add(new StreamContent(stream), "file", Path.GetFileName(dialog.FileName));

            HttpResponseMessage res = await api.PostAsync($"{ApiBase}/api/license/update", content);
            // A 404 is reported with its own message, before the body is read.
            if (res.StatusCode == HttpStatusCode.NotFound)
            {
                licenseActionText.Text = "Backend needs /api/license/update in the Python service build.";
                WinForms.MessageBox.Show("This build does not yet include the Python license update endpoint. The source endpoint has been added for the next backend build.", "Peldarex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                return;
            }

            string body = await res.Content.ReadAsStringAsync();
            // Other failures show the raw response body and then refresh the status without error
            // boxes.
            if (!res.IsSuccessStatusCode)
            {
                licenseActionText.Text = "License update failed.";
                WinForms.MessageBox.Show(body, "Peldarex License", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                await LoadLicenseAsync(false);
                return;
            }

            licenseActionText.Text = "License updated.";
            licenseBox.Text = body;
            await LoadLicenseAsync(true);
        }
        catch (Exception ex)
        {
            licenseActionText.Text = "License update failed.";
            ShowApiError("/api/license/update", ex);
        }
    }

    /// <summary>
    /// Sends the trimmed code and domain as JSON to the activation endpoint; an empty domain is
    /// sent as an empty string, not left out. With code 'ABC-1' and no domain, the body is
    /// {"license_code":"ABC-1","installation_domain":""}.
    /// </summary>
    private async Task ActivateLicenseCodeAsync()
    {
        string code = licenseCodeBox.Text.Trim();
        string domain = licenseDomainBox.Text.Trim();
        // Nothing is sent for an empty or blank code, and focus returns to the code box.
        if (string.IsNullOrWhiteSpace(code))
        {
            WinForms.MessageBox.Show("Paste the Peldarex license code first.", "Peldarex License", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
            licenseCodeBox.Focus();
            return;
        }

        try
        {
            licenseActionText.Text = "Activating license online...";
            string payload = JsonSerializer.Serialize(new { license_code = code, installation_domain = domain });
            using StringContent content = new(payload, Encoding.UTF8, "application/json");
            HttpResponseMessage res = await api.PostAsync($"{ApiBase}/api/license/activate", content);
            string body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                licenseActionText.Text = "License activation failed.";
                // FormatLicenseError condenses failure bodies before they are shown.
                WinForms.MessageBox.Show(FormatLicenseError(body), "Peldarex License", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                await LoadLicenseAsync(false);
                return;
            }

            licenseActionText.Text = "License activated.";
            licenseBox.Text = body;
            await LoadLicenseAsync(true);
        }
        catch (Exception ex)
        {
            licenseActionText.Text = "License activation failed.";
            ShowApiError("/api/license/activate", ex);
        }
    }

    /// <summary>
    /// Builds a short message from a JSON error reply, with parts separated by blank lines: the
    /// error code (default 'license_activation_failed'), 'HTTP n' when http_status is set, url or
    /// else fallback_url, and the raw text. A reply that is not JSON, or not an object, is shown as
    /// it is, cut to 500 characters plus '...'.
    /// </summary>
    private static string FormatLicenseError(string response)
    {
        if (string.IsNullOrWhiteSpace(response)) return "License activation failed. The server returned an empty response.";
        try
        {
            using JsonDocument doc = JsonDocument.Parse(response);
            JsonElement root = doc.RootElement;
            string error = Value(root, "error", "license_activation_failed");
            string httpStatus = Value(root, "http_status", "");
            string url = Value(root, "url", Value(root, "fallback_url", ""));
            string raw = Value(root, "raw", "");
            // A raw body that contains 'ERROR 404' is replaced by a one-line note. Otherwise, raw
            // text over 300 characters keeps its first 300 plus '...', so 450 characters become
            // 303.
            if (!string.IsNullOrWhiteSpace(raw) && raw.Contains("ERROR 404", StringComparison.OrdinalIgnoreCase))
            {
                raw = "The licensing URL returned 404 Not Found.";
            }
            else if (raw.Length > 300)
            {
                raw = raw[..300] + "...";
            }
            // For example, {"error":"expired","http_status":403} gives 'expired', a blank line,
            // then 'HTTP 403'.
            List<string> lines = [error];
            if (!string.IsNullOrWhiteSpace(httpStatus)) lines.Add($"HTTP {httpStatus}");
            if (!string.IsNullOrWhiteSpace(url)) lines.Add(url);
            if (!string.IsNullOrWhiteSpace(raw)) lines.Add(raw);
            return string.Join("\r\n\r\n", lines);
        }
        catch
        {
            return response.Length > 500 ? response[..500] + "..." : response;
        }
    }

    /// <summary>
    /// Asks the service where licence files live and opens that path through the shell's default
    /// handler for folders; a missing or blank folder field does nothing.
    /// </summary>
    private async Task OpenLicenseFolderAsync()
    {
        try
        {
            using JsonDocument doc = await GetJsonAsync("/api/license/folder");
            string folder = Value(doc.RootElement, "folder");
            if (string.IsNullOrWhiteSpace(folder)) return;
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowApiError("/api/license/folder", ex);
        }
    }

    /// <summary>
    /// Rebuilds the list from the 'items' array; a reply without that array leaves the list empty.
    /// Size and mtime are shown as the service sends them.
    /// </summary>
    private async Task LoadQuarantineAsync(bool showErrors)
    {
        try
        {
            using JsonDocument doc = await GetJsonAsync("/api/quarantine");
            quarantineList.BeginUpdate();
            quarantineList.Items.Clear();
            if (doc.RootElement.TryGetProperty("items", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement row in items.EnumerateArray())
                {
                    string name = Value(row, "name");
                    WinForms.ListViewItem item = new(name);
                    item.SubItems.Add(Value(row, "size"));
                    item.SubItems.Add(Value(row, "mtime"));
                    item.SubItems.Add(Value(row, "path"));
                    // QuarantineActionAsync sends this Tag, not the displayed text.
                    item.Tag = name;
                    quarantineList.Items.Add(item);
                }
            }
            quarantineList.EndUpdate();
        }
        catch (Exception ex)
        {
            if (showErrors) ShowApiError("/api/quarantine", ex);
        }
    }

    /// <summary>
    /// Posts the chosen verb for the selected file and reloads the list on success. A 404 gets its
    /// own warning; other non-2xx codes throw and are reported as errors.
    /// </summary>
    private async Task QuarantineActionAsync(string action)
    {
        if (quarantineList.SelectedItems.Count == 0)
        {
            WinForms.MessageBox.Show("Please select a quarantined file first.", "Peldarex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
            return;
        }
        // A row without a usable name returns silently.
        string filename = quarantineList.SelectedItems[0].Tag?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(filename)) return;

        try
        {
            // The file name is escaped as a single path segment; for example, 'a b/c.exe' with
            // 'restore' gives /api/quarantine/a%20b%2Fc.exe/restore.
            string route = $"/api/quarantine/{Uri.EscapeDataString(filename)}/{action}";
            HttpResponseMessage res = await api.PostAsync($"{ApiBase}{route}", new StringContent("{}", Encoding.UTF8, "application/json"));
            if (res.StatusCode == HttpStatusCode.NotFound)
            {
                WinForms.MessageBox.Show("This action needs the small safe Python quarantine endpoint in the backend build.", "Peldarex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                return;
            }
            res.EnsureSuccessStatusCode();
            await LoadQuarantineAsync(true);
        }
        catch (Exception ex)
        {
            ShowApiError("/api/quarantine action", ex);
        }
    }

    /// <summary>
    /// Requests up to 100 events without heartbeats, accepts any container AsArray understands,
    /// rebuilds the list and checks each row for an alert. The Action and Event columns both fall
    /// back to event_type, so a row with only event_type shows it in both.
    /// </summary>
    private async Task LoadThreatsAsync(bool showErrors)
    {
        try
        {
            using JsonDocument doc = await GetJsonAsync("/api/threats?limit=100&include_heartbeats=0");
            List<JsonElement> rows = AsArray(doc.RootElement).ToList();
            threatSummary.Text = $"Threat events: {rows.Count}";
            threatList.BeginUpdate();
            threatList.Items.Clear();
            foreach (JsonElement row in rows)
            {
                // Level comes from 'level', then 'threat_level', then 'low'; a 'level' that is
                // present but empty stays empty.
                string level = Value(row, "level", Value(row, "threat_level", "low"));
                WinForms.ListViewItem item = new(Value(row, "time", Value(row, "timestamp", "")));
                item.SubItems.Add(level);
                item.SubItems.Add(Value(row, "action", Value(row, "event_type", "")));
                item.SubItems.Add(Value(row, "event", Value(row, "event_type", "")));
                item.SubItems.Add(ThreatDetails(row));
                threatList.Items.Add(item);
                // Every row is checked on every refresh; popupSeen keeps each event from alerting
                // more than once.
                MaybeShowThreatPopup(row, level);
            }
            threatList.EndUpdate();
        }
        catch (Exception ex)
        {
            threatSummary.Text = "Threat API unavailable.";
            if (showErrors) ShowApiError("/api/threats", ex);
        }
    }

    /// <summary>
    /// Alerts for medium, high or critical levels in any case, or for an action or event_type that
    /// contains 'block' or 'quarantine'. For example, level 'low' with action 'file_blocked' still
    /// alerts.
    /// </summary>
    private void MaybeShowThreatPopup(JsonElement row, string level)
    {
        string normalizedLevel = (level ?? "").ToLowerInvariant();
        string normalizedAction = Value(row, "action", Value(row, "event_type", "")).ToLowerInvariant();
        bool important = normalizedLevel is "medium" or "high" or "critical";
        if (!important && !normalizedAction.Contains("block") && !normalizedAction.Contains("quarantine")) return;

        // The key joins the time, the level as received, the lower-cased action and the details
        // with '|', for example '12:00:01|High|quarantined|x.exe'. The key is recorded before the
        // box opens, and Add returns false for a repeat.
        string key = string.Join("|", new[] { Value(row, "time", Value(row, "timestamp", "")), level, normalizedAction, ThreatDetails(row) });
        if (!popupSeen.Add(key)) return;

        WinForms.MessageBox.Show($"Threat Detected\r\n\r\nSeverity: {(level ?? "unknown").ToUpperInvariant()}\r\n{ThreatDetails(row)}", "Peldarex Threat Detected", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Throws for non-2xx replies, timeouts and malformed JSON; callers catch these and dispose the
    /// returned document.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string path)
    {
        HttpResponseMessage res = await api.GetAsync($"{ApiBase}{path}");
        res.EnsureSuccessStatusCode();
        return await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync());
    }

    /// <summary>
    /// Accepts a bare array, or an object holding 'items', 'events' or 'actions', checked in that
    /// order, so {"items":[],"events":[x]} yields no rows. An object with none of these yields an
    /// empty sequence; a root that is neither array nor object makes TryGetProperty throw.
    /// </summary>
    private static IEnumerable<JsonElement> AsArray(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray();
        if (root.TryGetProperty("items", out JsonElement items) && items.ValueKind == JsonValueKind.Array) return items.EnumerateArray();
        if (root.TryGetProperty("events", out JsonElement events) && events.ValueKind == JsonValueKind.Array) return events.EnumerateArray();
        if (root.TryGetProperty("actions", out JsonElement actions) && actions.ValueKind == JsonValueKind.Array) return actions.EnumerateArray();
        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Reads a property as display text: strings as they are, numbers as their JSON text, booleans
    /// as 'true' or 'false', and objects and arrays as their JSON text. The fallback is used only
    /// when the property is absent, so nested calls form a chain: Value(r, "a", Value(r, "b", "x"))
    /// gives a, else b, else 'x'.
    /// </summary>
    private static string Value(JsonElement element, string name, string fallback = "")
    {
        if (!element.TryGetProperty(name, out JsonElement value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => value.ToString()
        };
    }

    private static bool BoolValue(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value)) return false;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out bool parsed) && parsed,
            _ => false
        };
    }

    /// <summary>
    /// Takes the first of details, message and source that exists; if the result is blank, it tries
    /// the metadata object's path, url and reason, and ends with 'Security event'. For example,
    /// {"metadata":{"url":"u"}} gives 'u'.
    /// </summary>
    private static string ThreatDetails(JsonElement row)
    {
        string details = Value(row, "details", Value(row, "message", Value(row, "source")));
        if (!string.IsNullOrWhiteSpace(details)) return details;
        if (row.TryGetProperty("metadata", out JsonElement metadata) && metadata.ValueKind == JsonValueKind.Object)
        {
            return Value(metadata, "path", Value(metadata, "url", Value(metadata, "reason", "Security event")));
        }
        return "Security event";
    }

    /// <summary>
    /// Serializes a parsed element again with indentation for the read-only text views.
    /// </summary>
    private static string PrettyJson(JsonElement element) => JsonSerializer.Serialize(element, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Prefers the product version stamped in the running executable file and falls back to the
    /// application's ProductVersion when the process path is unknown or the stamp is missing.
    /// </summary>
    private static string BuildLocalVersionText(string backendVersion = "checking...")
    {
        string guiVersion = WinForms.Application.ProductVersion;
        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
        {
            guiVersion = FileVersionInfo.GetVersionInfo(processPath).ProductVersion ?? guiVersion;
        }
        return $"GUI version: {guiVersion} | Python engine version: {backendVersion}";
    }

    /// <summary>
    /// Shared error box that names the endpoint and shows the exception message.
    /// </summary>
    private static void ShowApiError(string endpoint, Exception ex) =>
        WinForms.MessageBox.Show($"{endpoint} failed.\r\n\r\n{ex.Message}", "Peldarex API", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);

    /// <summary>
    /// Switches between the saved window state and a borderless, maximized window without the menu
    /// bar. The style and state are saved only on entering, so leaving restores what was there
    /// before; the constructor sets MainMenuStrip, which makes the null-forgiving access hold.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (!fullscreen)
        {
            previousBorderStyle = FormBorderStyle;
            previousWindowState = WindowState;
            MainMenuStrip!.Visible = false;
            // The border is removed before maximizing so that the maximized window covers the
            // whole screen, taskbar area included.
            FormBorderStyle = WinForms.FormBorderStyle.None;
            WindowState = WinForms.FormWindowState.Maximized;
            fullscreen = true;
        }
        else
        {
            MainMenuStrip!.Visible = true;
            FormBorderStyle = previousBorderStyle;
            WindowState = previousWindowState;
            fullscreen = false;
        }
    }

    /// <summary>
    /// Runs script in the page only once the browser engine exists; before that, or when the script
    /// fails, the call does nothing.
    /// </summary>
    private async Task ExecuteDashboardScriptAsync(string script)
    {
        try
        {
            if (webView.CoreWebView2 is not null) await webView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch
        {
            // ignore when Edge WebView2 is not ready
        }
    }
}
