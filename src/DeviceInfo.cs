using System.Text.Json;

namespace PelmeVio;

/// <summary>Os dados do aparelho que o web app lê, entregues num objeto global antes de cada documento.</summary>
internal static class DeviceInfo
{
    /// <summary>
    /// Script que define window.PelmeVioNative. Todo valor passa pelo JSON, então nenhum quebra o
    /// script; "api" só entra quando há um endereço (--api= ou VELSAVEL_API).
    /// </summary>
    public static string NativeScript(string? apiOverride)
    {
        var info = new Dictionary<string, object>
        {
            ["platform"] = "windows",
            ["version"] = App.Version,
            ["code"] = App.Code,
            ["language"] = App.Language,
            ["machine"] = Environment.MachineName,
            ["os"] = Environment.OSVersion.VersionString,
        };
        if (!string.IsNullOrEmpty(apiOverride)) info["api"] = apiOverride!;
        return "window.PelmeVioNative = " + JsonSerializer.Serialize(info) + ";";
    }
}
