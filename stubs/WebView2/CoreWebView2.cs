// Stand-in for Microsoft's WebView2 control (its runtime can't run here): the page side. What the
// program sends is kept in Address, Html, PostedMessages and Scripts; RaiseWebMessageReceived does
// what the page's chrome.webview.postMessage would; ScriptAnswer answers ExecuteScriptAsync.
using System.Collections.ObjectModel;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2ContextMenuTargetKind { Page, Image }

    public enum CoreWebView2ContextMenuItemKind { Command }

    public sealed class CoreWebView2Environment
    {
        internal CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

        public string? UserDataFolder { get; }

        /// <summary>
        /// This completes at once and ignores browserExecutableFolder, whereas the real method
        /// locates an installed WebView2 runtime and fails when none is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder));

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new(content, statusCode, reasonPhrase, headers);

        public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream? iconStream, CoreWebView2ContextMenuItemKind kind) =>
            new(label, label, kind);
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();

        /// <summary>The address last navigated to, and the HTML last navigated to as a string.</summary>
        public Uri? Source { get; private set; }
        public string? Html { get; private set; }
        public List<string> PostedMessages { get; } = new();
        public List<string> Scripts { get; } = new();

        /// <summary>
        /// Answers ExecuteScriptAsync (given the script) and CallDevToolsProtocolMethodAsync (given its
        /// parameters) with a JSON text; unset, they answer "null" and "{}".
        /// </summary>
        public Func<string, string>? ScriptAnswer { get; set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        /// <summary>
        /// This is empty here, so a mapped host serves no files and navigating to it only records
        /// Source; the real control loads pages for that host from the folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
        }

        /// <summary>
        /// Events are raised before this returns, while the real control navigates asynchronously
        /// and raises NavigationCompleted later.
        /// </summary>
        public void Navigate(string uri)
        {
            if (Start(uri))
            {
                // A cancelled navigation completes unsuccessfully, as the browser reports it.
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
                return;
            }
            Source = new Uri(uri);
            Html = null;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        public void NavigateToString(string htmlContent)
        {
            if (Start("about:blank")) return;
            Source = new Uri("about:blank");
            Html = htmlContent;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        /// <summary>Raises NavigationStarting; true when a handler cancelled.</summary>
        private bool Start(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri, false);
            NavigationStarting?.Invoke(this, e);
            return e.Cancel;
        }

        public void Reload()
        {
            if (Html != null) NavigateToString(Html);
            else if (Source != null) Navigate(Source.AbsoluteUri);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(ScriptAnswer?.Invoke(javaScript) ?? "null");
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            Scripts.Add(methodName + " " + parametersAsJson);
            return Task.FromResult(ScriptAnswer?.Invoke(parametersAsJson) ?? "{}");
        }

        /// <summary>
        /// The returned id is the count of recorded scripts, and the script never runs on a later
        /// navigation, whereas the real control runs it in every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => PostedMessages.Add(webMessageAsJson);

        /// <summary>
        /// This is empty, so WebResourceRequested is never raised here, while the real control
        /// raises it for each request that matches a filter.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
        }

        public void ShowPrintUI()
        {
        }

        /// <summary>What the page's chrome.webview.postMessage does: hands the program a JSON message from a page address.</summary>
        public void RaiseWebMessageReceived(string webMessageAsJson, string source) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson, source));
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated) => (Uri, IsUserInitiated) = (uri, isUserInitiated);

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus => IsSuccess ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.OperationCanceled;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, string source) => (WebMessageAsJson, Source) = (json, source);

        public string WebMessageAsJson { get; }
        public string Source { get; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; } = "";
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            (Content, StatusCode, ReasonPhrase, Headers) = (content, statusCode, reasonPhrase, headers);

        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        public void Complete()
        {
        }

        public void Dispose() => Complete();
    }

    public sealed class CoreWebView2ContextMenuTarget
    {
        public CoreWebView2ContextMenuTargetKind Kind { get; }
        public bool HasSourceUri => SourceUri.Length > 0;
        public string SourceUri { get; } = "";
    }

    public sealed class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(string name, string label, CoreWebView2ContextMenuItemKind kind) => (Name, Label, Kind) = (name, label, kind);

        public string Name { get; }
        public string Label { get; }
        public CoreWebView2ContextMenuItemKind Kind { get; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler<object>? CustomItemSelected;
    }

    public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; } = new();
        /// <summary>
        /// The list starts empty here, whereas the real event arguments hold the browser's default
        /// menu items.
        /// </summary>
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new Collection<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }
}
