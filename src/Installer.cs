using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace PelmeVio;

/// <summary>
/// Instalação por usuário, sem administrador: o exe na pasta de programas do usuário, a entrada de
/// desinstalação e o atalho no menu Iniciar.
/// </summary>
internal static class Installer
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelmeVio";

    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PelmeVio");

    public static string InstalledExe => Path.Combine(InstallDir, "PelmeVio.exe");

    private static string StartMenuFolder => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    private static string Shortcut => Path.Combine(StartMenuFolder, "PelmeVio.lnk");

    public static bool IsRunningInstalled =>
        string.Equals(Path.GetFullPath(App.ExePath), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copia este exe para a pasta de instalação, registra e abre a cópia instalada com args.
    /// true = a cópia instalada abriu e este processo encerra; false = segue rodando daqui.
    /// apply = aplica o pacote inteiro, com o atalho; a reabertura --updated só troca o exe.
    /// </summary>
    public static bool InstallAndRelaunch(string[] args, bool quietUi, bool apply)
    {
        if (App.IsStore) return false;   // a cópia da Store nunca é instalada por aqui
        try
        {
            Directory.CreateDirectory(InstallDir);
            // A cópia antiga pode ainda estar fechando e segurar o arquivo: tenta por uns 5 s.
            for (var i = 0; ; i++)
            {
                try { File.Copy(App.ExePath, InstalledExe, true); break; }
                catch (IOException) when (i < 20) { Thread.Sleep(250); }
            }
            Register(apply);

            var psi = new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir };
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            Process.Start(psi);
            App.Log($"instalado em {InstallDir}; abrindo a cópia instalada");
            return true;
        }
        catch (Exception e)
        {
            App.Log("instalação falhou: " + e);
            if (!quietUi)
                MessageBox.Show(App.L("Não foi possível instalar o PelmeVio.\n\n", "PelmeVio could not be installed.\n\n",
                        "No se pudo instalar PelmeVio.\n\n") + e.Message,
                    "PelmeVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Entrada de desinstalação do usuário, sempre com a versão atual; com shortcut, também o atalho
    /// no menu Iniciar.
    /// </summary>
    public static void Register(bool shortcut)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "PelmeVio");
            key.SetValue("DisplayVersion", App.Version);
            key.SetValue("Publisher", "PelmeVio");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{InstalledExe}\" --uninstall --quiet");
        }
        catch (Exception e) { App.Log("registro da desinstalação: " + e.Message); }

        if (!shortcut) return;
        try
        {
            // O objeto de atalho do shell; onde ele não existe (Mono) só este passo é pulado.
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("sem WScript.Shell");
            var shell = Activator.CreateInstance(shellType);
            var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut });
            var linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { InstalledExe });
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallDir });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        catch (Exception e) { App.Log("atalho no menu Iniciar pulado: " + e.Message); }
    }

    /// <summary>Desfaz a instalação: atalho, entrada de desinstalação, dados e a pasta instalada.</summary>
    public static void Uninstall(bool quiet)
    {
        if (!quiet && MessageBox.Show(
                App.L("Remover o PelmeVio deste computador?", "Remove PelmeVio from this computer?", "¿Quitar PelmeVio de esta computadora?"),
                "PelmeVio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        App.Log("desinstalando");
        try { if (StartMenuFolder != "") File.Delete(Shortcut); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        // Nada mais vai para o diário daqui em diante: ele some junto com os dados.
        try { if (Directory.Exists(App.DataDir)) Directory.Delete(App.DataDir, true); } catch { }
        try
        {
            if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
        }
        catch
        {
            // O Windows não apaga um exe em execução: um comando termina a remoção quando este processo sair.
            try
            {
                Process.Start(new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -NonInteractive -Command \"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; " +
                    $"Remove-Item -LiteralPath '{InstallDir.Replace("'", "''")}' -Recurse -Force\"")
                { UseShellExecute = false, CreateNoWindow = true });
            }
            catch { }
        }

        if (!quiet)
            MessageBox.Show(App.L("O PelmeVio foi removido.", "PelmeVio was removed.", "PelmeVio fue eliminado."), "PelmeVio");
    }
}
