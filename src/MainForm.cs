using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelmeVio;

/// <summary>
/// Janela principal: moldura normal com o web app do PelmeVio ocupando toda a área.
/// A interatividade da página é o próprio client web — aqui só há o web host fino, o
/// atalho de tela cheia (F11) e a gestão de janela.
/// </summary>
internal sealed class MainForm : Form
{
    public const string Host = "app.velsavel.example";
    private static readonly string StartUrl = $"https://{Host}/index.html";

    private readonly WebView2 web;
    private readonly string webDir;
    private readonly string? apiOverride;
    private readonly bool debug;
    private bool fullScreen;
    private bool elementFullScreen;   // a tela cheia veio de um elemento da página
    private FormWindowState prevState;
    private Rectangle prevBounds;

    public MainForm(string webDir, string? apiOverride, bool debug)
    {
        this.webDir = webDir;
        this.apiOverride = apiOverride;
        this.debug = debug;

        Text = "PelmeVio";
        BackColor = Color.FromArgb(3, 19, 46);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1280, 720);
        MinimumSize = new Size(640, 360);
        // Tamanhos em 96 dpi, escalados para o DPI da tela.
        AutoScaleDimensions = new SizeF(96F, 96F);
        PerformAutoScale();
        KeyPreview = true;

        try { Icon = Icon.ExtractAssociatedIcon(App.ExePath); } catch { /* ícone opcional */ }

        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(3, 19, 46) };
        Controls.Add(web);

        Shown += async (_, _) =>
        {
            // Padrão: tela cheia. Se o usuário escolheu sair da tela cheia, a janela
            // reabre nesse modo (preferência lembrada em janela.flag).
            if (!File.Exists(WindowedFlag)) SetFullScreen(true);
            await StartAsync();
        };
    }

    private async Task StartAsync()
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required",
                language: App.Language);

            var userData = Path.Combine(App.DataDir, "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData, options: options);
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            App.Log($"WebView2 {env.BrowserVersionString}");

            var s = core.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.AreDevToolsEnabled = debug;
            s.AreDefaultScriptDialogsEnabled = true;
            s.IsBuiltInErrorPageEnabled = true;

            core.SetVirtualHostNameToFolderMapping(Host, webDir, CoreWebView2HostResourceAccessKind.Allow);
            // The script is registered before navigation so it runs in every document, including
            // the first one.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(DeviceInfo.NativeScript(apiOverride));

            core.WebMessageReceived += OnWebMessage;
            core.WindowCloseRequested += (_, _) => Close();
            // Popups never open a second window; the request is marked handled and only http/https
            // targets reach the default browser, others are dropped.
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
            core.NavigationStarting += OnNavigationStarting;
            core.ProcessFailed += OnProcessFailed;
            core.DocumentTitleChanged += (_, _) => { /* o título é fixo “PelmeVio” */ };
            // Page-driven full screen (for example a video element) drives the same window mode;
            // leaving it restores the frame only when the element was what made it full screen.
            core.ContainsFullScreenElementChanged += (_, _) =>
            {
                if (core.ContainsFullScreenElement) { elementFullScreen = !fullScreen; SetFullScreen(true); }
                else if (elementFullScreen) SetFullScreen(false);
            };

            // Capture is set up before the first navigation so errors from the start page are
            // logged too.
            await CaptureConsoleAsync(core);
            core.Navigate(StartUrl);
            web.Focus();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Program.ShowRuntimeMissing();
            Close();
        }
        catch (Exception ex)
        {
            App.Log("falha ao iniciar o WebView2: " + ex);
            MessageBox.Show(this,
                App.L("Não foi possível abrir o PelmeVio.\n\n", "PelmeVio could not start.\n\n", "No se pudo abrir PelmeVio.\n\n") +
                ex.Message + App.L("\n\nDetalhes em: ", "\n\nDetails in: ", "\n\nDetalles en: ") + App.LogFile,
                "PelmeVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>Captura console/exceções da página no diário (log de solicitação de suporte).</summary>
    private async Task CaptureConsoleAsync(CoreWebView2 core)
    {
        try
        {
            var consoleEvents = core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled");
            consoleEvents.DevToolsProtocolEventReceived += (_, e) =>
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(e.ParameterObjectAsJson);
                    var root = doc.RootElement;
                    string type = root.GetProperty("type").GetString() ?? "";
                    var args = new List<string>();
                    foreach (var arg in root.GetProperty("args").EnumerateArray())
                    {
                        // Primitive arguments carry a value; objects and errors only carry a
                        // description, so either one is used, and arguments with neither are
                        // skipped.
                        if (arg.TryGetProperty("value", out var v))
                            args.Add(v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : v.ToString());
                        else if (arg.TryGetProperty("description", out var d))
                            args.Add(d.GetString() ?? "");
                    }
                    string text = string.Join(" ", args);
                    // Plain log and info calls are dropped unless they carry the app prefix,
                    // keeping the log limited to problems and app-tagged traces.
                    if (type == "error" || type == "warning" || text.StartsWith("[PelmeVio]", StringComparison.Ordinal))
                        App.Log($"web {type}: {text}");
                }
                catch { }
            };
            core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived += (_, e) =>
                App.Log("web exceção: " + e.ParameterObjectAsJson);
            // DevTools Runtime events are only delivered after Runtime.enable, so the handlers are
            // attached first to miss nothing.
            await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
        }
        catch (Exception ex) { App.Log("console: " + ex.Message); }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        // Non-string messages throw from TryGetWebMessageAsString and are ignored; unknown strings
        // fall through the switch with no effect.
        try { msg = e.TryGetWebMessageAsString() ?? ""; } catch { return; }
        switch (msg)
        {
            case "fullscreen":
                SetFullScreen(!fullScreen);
                break;
            case "reload":
                web.CoreWebView2?.Reload();
                break;
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
        // Only the mapped host stays inside; a page on any other host, even a subdomain of it, is
        // cancelled and handed to the default browser.
        if (uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase)) return;  // o app e seus aliases locais
        // Blank and inline documents must load in place, or error pages would be sent to the shell
        // and never shown.
        if (uri.Scheme == "about" || uri.Scheme == "data") return;               // documentos em branco de erro
        // Nada navega para fora do app: qualquer outro endereço abre no navegador padrão.
        e.Cancel = true;
        OpenExternal(e.Uri);
    }

    private static void OpenExternal(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        App.Log($"WebView2 processo falhou: {e.ProcessFailedKind} {e.Reason}");
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            // O processo do próprio browser caiu: a janela não tem mais reparo possível.
            BeginInvoke(new Action(() =>
            {
                MessageBox.Show(this, App.L("O PelmeVio precisa ser aberto de novo.", "PelmeVio needs to be opened again.", "PelmeVio debe abrirse de nuevo."),
                    "PelmeVio");
                Close();
            }));
        }
        else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                 e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            // A página morreu (ex.: falta de memória): reabre o app.
            BeginInvoke(new Action(() => { try { web.CoreWebView2?.Navigate(StartUrl); } catch { } }));
        }
    }

    // ---- tela cheia / janela (preferência salva em janela.flag) ---------
    private static string WindowedFlag => Path.Combine(App.DataDir, "janela.flag");

    /// <summary>Alterna a janela entre tela cheia (sem moldura) e o tamanho normal.</summary>
    public void SetFullScreen(bool on)
    {
        if (on == fullScreen) return;
        fullScreen = on;
        // Sem pintura intermediária: sem isso aparecia um retângulo na posição
        // antiga da janela durante um instante antes da tela cheia cobrir a tela.
        SuspendLayout();
        if (on)
        {
            // A minimized window is never restored back to minimized; leaving full screen brings
            // it back as a normal window.
            prevState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            // Bounds of a maximized window are the screen area, so RestoreBounds is the size to go
            // back to.
            prevBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            FormBorderStyle = FormBorderStyle.None;
            // Maximizing an already maximized borderless window would keep the old work-area size;
            // it is dropped to normal first so the new bounds apply.
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            // Tamanho explícito antes de maximizar: cobre a barra de tarefas inteira.
            Bounds = Screen.FromControl(this).Bounds;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.Sizable;
            // Bounds are set while in the normal state, since setting them on a maximized window
            // would not take effect.
            Bounds = prevBounds;
            WindowState = prevState;
        }
        ResumeLayout();

        try
        {
            // The flag file exists only while windowed; its content is never read, only its
            // presence at the next start.
            if (on) File.Delete(WindowedFlag);
            else File.WriteAllText(WindowedFlag, "1");
        }
        catch { }
        web.Focus();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        try { web.Focus(); } catch { }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F11 || keyData == (Keys.Alt | Keys.Enter))
        {
            SetFullScreen(!fullScreen);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Traz a janela à frente (chamado em outra tentativa de abrir o app).</summary>
    public void Wake()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        // Toggling TopMost forces the window above others even when activation alone is refused by
        // the system, without leaving it pinned on top.
        TopMost = true;
        TopMost = false;
    }
}
