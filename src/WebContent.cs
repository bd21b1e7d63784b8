using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace PelmeVio;

internal static class WebContent
{
    /// <summary>Pasta onde o web app é extraído.</summary>
    public static string WebDir => Path.Combine(App.DataDir, "web");

    /// <summary>
    /// Returns the folder to serve the web app from, or null when no index.html is available.
    /// </summary>
    public static string? Prepare()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("web.zip");
        if (stream is null)   // exe montado à mão, sem o recurso: usa a pasta do lado
        {
            App.Log("sem recurso web.zip no exe");
            var side = Path.Combine(AppContext.BaseDirectory, "web");
            return File.Exists(Path.Combine(side, "index.html")) ? side : null;
        }

        // Chave da versão: a do app mais o hash do zip embutido. Reinstalou ou
        // atualizou: reextrai por cima; senão reaproveita a que já está lá.
        var zip = new MemoryStream();
        stream.CopyTo(zip);
        // The key combines the app version with the first 16 hex characters of the zip's SHA-256.
        // It changes when either one changes.
        var key = App.Version + "|" + Convert.ToHexString(SHA256.HashData(zip.ToArray())).Substring(0, 16);

        var dir = WebDir;
        var keyFile = Path.Combine(dir, ".versao");
        try
        {
            if (File.Exists(keyFile) && File.ReadAllText(keyFile).Trim() == key
                && File.Exists(Path.Combine(dir, "index.html")))
                return dir;
        }
        catch { }

        App.Log($"extraindo o web app ({key})");
        // The zip is extracted into a side folder and swapped in afterwards, so a half-extracted
        // folder never carries a matching .versao.
        var staging = dir + ".novo";
        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        zip.Position = 0;
        using (var zf = new ZipArchive(zip, ZipArchiveMode.Read))
            zf.ExtractToDirectory(staging, true);
        // .versao is written last, after extraction succeeded, so its presence implies a complete
        // copy.
        File.WriteAllText(Path.Combine(staging, ".versao"), key);

        // The swap is tried up to 5 times, 400 ms apart, which is about 2 s at most.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.Move(staging, dir);
                return dir;
            }
            catch (Exception e)
            {
                // Provavelmente um webview de outra versão do app segura arquivos
                // desta pasta. Não para por isso: usa o que der, espera e tenta trocar de novo.
                App.Log("trocar pasta web: " + e.Message);
                Thread.Sleep(400);
            }
        }
        // If the swap never succeeded, the freshly extracted staging folder is served directly.
        return File.Exists(Path.Combine(staging, "index.html")) ? staging : null;
    }
}
