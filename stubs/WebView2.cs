// Stand-in for the WebView2 browser control (packages Microsoft.Web.WebView2.Core and
// Microsoft.Web.WebView2.WinForms), which needs the Edge engine and does not run under Mono.
// Only the members that the program calls (App/Drawing/ChatView.cs, Dashboard/WorkbenchView.cs) are
// here. Navigate fetches http/https addresses with HttpClient and shows the received text in a
// read-only box; the navigation events are raised as the real control raises them. Pages run no
// script, so no popup or download is ever started, and no page posts a web message: PostFromPage
// raises WebMessageReceived as the real control does when its page posts one, and what the host
// posts back with PostWebMessageAsJson is kept in PostedWebMessages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted, HostNameNotResolved, Timeout, OperationCanceled }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2DownloadInterruptReason { None, NetworkFailed, UserCanceled }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

        public string? UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
        {
            if (userDataFolder is { Length: > 0 }) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool userInitiated) { Uri = uri; IsUserInitiated = userInitiated; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status) { IsSuccess = success; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; internal set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
        public event EventHandler<object>? StateChanged;
        internal void Raise() => StateChanged?.Invoke(this, null!);
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; } = "";
        public bool Handled { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new();
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Action<string> afficher;

        internal CoreWebView2(Action<string> afficher) => this.afficher = afficher;

        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>What the host posted to the page, oldest first (the page has no script to read it).</summary>
        public List<string> PostedWebMessages { get; } = new();

        public void PostWebMessageAsJson(string webMessageAsJson) => PostedWebMessages.Add(webMessageAsJson);

        /// <summary>The page's window.chrome.webview.postMessage: raises WebMessageReceived with the message as JSON.</summary>
        public void PostFromPage(string webMessageAsJson) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));

        public void Navigate(string uri) => _ = NavigateAsync(uri);

        public void Reload() => _ = NavigateAsync(Source);

        private async Task NavigateAsync(string uri)
        {
            var debut = new CoreWebView2NavigationStartingEventArgs(uri, false);
            NavigationStarting?.Invoke(this, debut);
            if (debut.Cancel) return;
            Source = uri;
            var statut = CoreWebView2WebErrorStatus.Unknown;
            bool reussi = false;
            try
            {
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var cible) || (cible.Scheme != Uri.UriSchemeHttp && cible.Scheme != Uri.UriSchemeHttps))
                {
                    afficher(uri);
                    // An absolute non-HTTP address such as file: shows its own text and counts as
                    // a success in this stub. The real control loads that address.
                    reussi = cible is not null;
                }
                else
                {
                    using var reponse = await Http.GetAsync(cible);
                    afficher(await reponse.Content.ReadAsStringAsync());
                    reussi = reponse.IsSuccessStatusCode;
                }
            }
            catch (HttpRequestException ex)
            {
                // Every HttpRequestException reports HostNameNotResolved in this stub. The real
                // control reports a status matching the actual failure.
                statut = CoreWebView2WebErrorStatus.HostNameNotResolved;
                afficher(ex.Message);
            }
            catch (TaskCanceledException ex)
            {
                statut = CoreWebView2WebErrorStatus.Timeout;
                afficher(ex.Message);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(reussi, statut));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly TextBox page = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, BorderStyle = BorderStyle.None };

        public WebView2() => Controls.Add(page);

        public Color DefaultBackgroundColor
        {
            get => page.BackColor;
            set => page.BackColor = value;
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>
        /// The environment argument is ignored in this stub, unlike the real control, which starts
        /// its browser from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(texte =>
                {
                    if (IsDisposed) return;
                    if (InvokeRequired) BeginInvoke(new Action(() => page.Text = texte));
                    else page.Text = texte;
                });
                CoreWebView2.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, e);
            }
            return Task.CompletedTask;
        }
    }
}
