/*
 * Opens the real MainForm on the prepared web content and waits until the WebView2 stub reports
 * the start address. It then checks full-screen state, the saved windowed choice and the
 * navigation filter. Keys are sent by calling the protected ProcessCmdKey through reflection. The
 * janela.flag file under DataDir records that the window was left windowed.
 */
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PelmeVio.Tests;

public class WindowTests
{
    private const string Api = "http://127.0.0.1:9/api";
    private const string StartUrl = "https://app.velsavel.example/index.html";
    private static string Flag => Path.Combine(App.DataDir, "janela.flag");

    private static (MainForm, CoreWebView2) Open()
    {
        var form = new MainForm(WebContent.Prepare()!, Api, debug: false);
        form.Show();
        var web = form.Controls.OfType<WebView2>().Single();
        // WebView2 setup finishes asynchronously, so messages are pumped until the stub has
        // navigated to the start page.
        Setup.WaitFor(() => web.CoreWebView2?.Source == StartUrl);
        return (form, web.CoreWebView2);
    }

    private static void Press(MainForm form, Keys keys)
    {
        // ProcessCmdKey takes the Message by ref, so it goes through an object array. The true
        // result means the form handled the key.
        var args = new object[] { new Message(), keys };
        Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args));
    }

    [Fact]
    public void OpensFullScreenOnTheWebAppWithTheDeviceScript()
    {
        File.Delete(Flag);
        var (form, core) = Open();
        using (form)
        {
            // The stub reads this title from the <title> of index.html in the folder mapped to the
            // start host.
            Assert.Equal("PelmeVio", core.DocumentTitle);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            // The exact device script for the same API address must be among the scripts added for
            // each document.
            Assert.Contains(DeviceInfo.NativeScript(Api), core.Scripts);
        }
    }

    [Fact]
    public void F11AndAltEnterToggleFullScreenAndTheChoiceIsRemembered()
    {
        File.Delete(Flag);
        var (form, _) = Open();
        using (form)
        {
            Press(form, Keys.F11);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            // Leaving full screen writes the flag, and the next window below opens windowed
            // because of it.
            Assert.True(File.Exists(Flag));
        }
        var (again, _) = Open();
        using (again)
        {
            Assert.Equal(FormBorderStyle.Sizable, again.FormBorderStyle);
            Press(again, Keys.Alt | Keys.Enter);
            Assert.Equal(FormBorderStyle.None, again.FormBorderStyle);
            Assert.False(File.Exists(Flag));
        }
    }

    [Fact]
    public void OtherAddressesStayOutOfTheAppWhileBlankDocumentsLoadInPlace()
    {
        var (form, core) = Open();
        using (form)
        {
            core.Navigate("ftp://outro.example/arquivo");
            // The ftp address is cancelled in NavigationStarting, so Source keeps the start page.
            // about:blank is not cancelled and loads in place.
            Assert.Equal(StartUrl, core.Source);
            core.Navigate("about:blank");
            Assert.Equal("about:blank", core.Source);
        }
    }
}
