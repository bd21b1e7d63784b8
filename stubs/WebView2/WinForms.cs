// Substituto (stand-in) do controle WebView2 do runtime Microsoft Edge WebView2: no lugar da página
// pinta o endereço e o título do documento aberto (ver Core.cs).
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(Invalidate);
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (CoreWebView2 is { } core)
            TextRenderer.DrawText(e.Graphics, core.Source + "\n" + core.DocumentTitle, Font, ClientRectangle, Color.White);
    }
}
