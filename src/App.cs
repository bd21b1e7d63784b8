using System.Globalization;

namespace PelmeVio;

/// <summary>Dados comuns do app: versão, pastas, idioma e o diário (log) de suporte.</summary>
internal static class App
{
    private static readonly object logLock = new();
    private static readonly Version AssemblyVersion = typeof(App).Assembly.GetName().Version;

    /// <summary>Versão do projeto (a de &lt;Version&gt; ou -p:Version=).</summary>
    public static string Version => AssemblyVersion.ToString(3);

    /// <summary>Número da versão, comparado com o "code" do latest.json: cresce com Version.</summary>
    public static int Code => AssemblyVersion.Major * 1_000_000 + AssemblyVersion.Minor * 1_000 + AssemblyVersion.Build;

    /// <summary>O PelmeVio.exe em execução (no Mono também, não o executável do mono).</summary>
    public static string ExePath => typeof(App).Assembly.Location;

    public const string InstanceName = "PelmeVio";

    /// <summary>Rodando da pasta de um pacote da Microsoft Store.</summary>
    public static bool IsStore => ExePath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;

    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVio");

    public static string LogFile => Path.Combine(DataDir, "PelmeVio.log");

    public static bool IsPortuguese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";

    public static bool IsSpanish => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";

    /// <summary>O idioma do usuário para o WebView2 e o web app.</summary>
    public static string Language => IsPortuguese ? "pt-BR" : (IsSpanish ? "es-419" : "en-US");

    /// <summary>O texto no idioma do usuário; inglês para os demais.</summary>
    public static string L(string pt, string en, string es) => IsPortuguese ? pt : IsSpanish ? es : en;

    /// <summary>Acrescenta uma linha com data e hora ao diário. Nunca lança; chamado de várias threads.</summary>
    public static void Log(string text)
    {
        try
        {
            lock (logLock)
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
