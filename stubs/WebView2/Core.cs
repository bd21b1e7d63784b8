// Substituto (stand-in) do runtime Microsoft Edge WebView2, que é um renderizador e não roda aqui.
// Só os membros que src/ chama: guarda o mapeamento host → pasta e os scripts adicionados, e
// Navigate/Reload disparam NavigationStarting e, se não for cancelada, mostram o endereço e o
// <title> do arquivo mapeado. Nenhum script de página roda: os eventos que só uma página dispara
// ficam declarados e nunca acontecem.
using System.Net;
using System.Text.RegularExpressions;

#pragma warning disable CS0067 // eventos que só uma página (ou um navegador de verdade) dispararia

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception { }

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null) { }
}

public class CoreWebView2Environment
{
    private const string Version = "0.0.0-substituto";

    /// <summary>
    /// Always returns the fixed string above, even with no runtime installed, whereas WebView2
    /// reports the installed runtime's version.
    /// </summary>
    public static string GetAvailableBrowserVersionString() => Version;

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public string BrowserVersionString => Version;
}

public enum CoreWebView2HostResourceAccessKind { Allow }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

public enum CoreWebView2ProcessFailedReason { Unexpected }

/// <summary>
/// Every setting here defaults to false and changes nothing, whereas in WebView2 several of them,
/// such as context menus, DevTools and the status bar, start enabled.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool IsPinchZoomEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsSwipeNavigationEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultScriptDialogsEnabled { get; set; }
    public bool IsBuiltInErrorPageEnabled { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    // Nenhuma página roda aqui, então nenhuma mensagem chega.
    public string TryGetWebMessageAsString() => null;
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    public CoreWebView2ProcessFailedReason Reason { get; }
}

public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
{
    public string ParameterObjectAsJson { get; } = "{}";
}

public class CoreWebView2DevToolsProtocolEventReceiver
{
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
}

public class CoreWebView2
{
    private readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action repaint;

    internal CoreWebView2(Action repaint) => this.repaint = repaint;

    /// <summary>Scripts que rodariam em todo documento (aqui só guardados).</summary>
    internal List<string> Scripts { get; } = new();

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public bool ContainsFullScreenElement { get; }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<object> WindowCloseRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<object> ContainsFullScreenElementChanged;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => folders[hostName] = folderPath;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        Scripts.Add(javaScript);
        return Task.FromResult(Scripts.Count.ToString());
    }

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) => new();

    /// <summary>
    /// Always answers "{}" without running the method, whereas WebView2 returns the DevTools
    /// method's JSON result.
    /// </summary>
    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");

    /// <summary>
    /// NavigationStarting, Source and the title all change before this returns, and no added script
    /// runs. WebView2 instead loads the page in its browser process.
    /// </summary>
    public void Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, e);
        if (e.Cancel) return;
        Source = uri;
        DocumentTitle = TitleOf(uri);
        DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
        repaint();
    }

    public void Reload() => Navigate(Source);

    /// <summary>O &lt;title&gt; do arquivo para onde o endereço aponta, ou vazio.</summary>
    private string TitleOf(string uri)
    {
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var u) || !folders.TryGetValue(u.Host, out var folder))
            return "";
        var file = Path.Combine(folder, System.Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/')));
        if (!File.Exists(file)) return "";
        var m = Regex.Match(File.ReadAllText(file), "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
    }
}
