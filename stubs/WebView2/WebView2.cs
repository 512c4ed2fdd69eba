/*
 * STAND-IN for the Microsoft.Web.WebView2 browser control, which dies under Mono and whose engine
 * (the Edge WebView2 runtime) cannot run here. It holds only the members DashboardForm uses.
 * Navigate fetches the page itself and shows it as plain text inside the control, or the error;
 * an untrusted server certificate raises ServerCertificateErrorDetected and the fetch goes on only
 * when the handler sets AlwaysAllow. There is no script engine: ExecuteScriptAsync runs nothing,
 * and nothing raises WebMessageReceived.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ServerCertificateErrorAction
    {
        AlwaysAllow,
        Cancel,
        Default
    }

    public sealed class CoreWebView2CreationProperties
    {
        public string? UserDataFolder { get; set; }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        internal CoreWebView2ServerCertificateErrorDetectedEventArgs(string requestUri) => RequestUri = requestUri;
        public string RequestUri { get; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; } = "";
    }

    public sealed class CoreWebView2
    {
        private readonly TextBox view;

        internal CoreWebView2(TextBox view) => this.view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
#pragma warning disable CS0067 // no script engine here, so no page ever posts a message
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning restore CS0067

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public async void Navigate(string uri)
        {
            view.Text = "Loading " + uri;
            HttpClientHandler handler = new()
            {
                // Runs during the handshake on a pool thread; the question goes to the UI thread.
                ServerCertificateCustomValidationCallback = (_, _, _, errors) =>
                    errors == SslPolicyErrors.None || (bool)view.Invoke(new Func<bool>(() => AllowCertificate(uri)))
            };
            try
            {
                using HttpClient client = new(handler);
                view.Text = await client.GetStringAsync(uri);
            }
            catch (Exception ex)
            {
                view.Text = $"Could not load {uri}{Environment.NewLine}{ex.GetBaseException().Message}";
            }
        }

        private bool AllowCertificate(string uri)
        {
            CoreWebView2ServerCertificateErrorDetectedEventArgs args = new(uri);
            ServerCertificateErrorDetected?.Invoke(this, args);
            return args.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox view = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

        public WebView2() => Controls.Add(view);

        public CoreWebView2CreationProperties? CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(view);
            return Task.CompletedTask;
        }
    }
}
