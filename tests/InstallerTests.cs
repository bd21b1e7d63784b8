/*
 * Runs the per-user installer for real against the redirected temporary folders and the current
 * user's registry. It checks a first install that relaunches the installed copy, a quiet
 * uninstall, and an install whose folder cannot be created. The first test relies on the
 * relaunched copy receiving --uninstall --quiet, so that it cleans up after itself.
 */
using Microsoft.Win32;
using Xunit;

namespace PelmeVio.Tests;

public class InstallerTests
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelmeVio";

    [Fact]
    public void FirstRunInstallsRegistersAndStartsTheInstalledCopyWithItsArguments()
    {
        // A cópia instalada recebe --uninstall --quiet, então termina sozinha e desfaz a instalação.
        Assert.True(Installer.InstallAndRelaunch(new[] { "--uninstall", "--quiet" }, quietUi: true, apply: true));
        Assert.True(File.Exists(Installer.InstalledExe));
        // The quiet uninstall command must quote the installed path, so a folder with spaces still
        // parses as one argument.
        using (var key = Registry.CurrentUser.OpenSubKey(Key))
            Assert.Equal($"\"{Installer.InstalledExe}\" --uninstall --quiet", key?.GetValue("QuietUninstallString"));
        // The relaunched copy runs on its own, so the test pumps messages for up to 60 s until
        // that copy has deleted the install folder.
        Setup.WaitFor(() => !Directory.Exists(Installer.InstallDir));
    }

    [Fact]
    public void QuietUninstallRemovesTheEntryTheDataAndTheInstallFolder()
    {
        Directory.CreateDirectory(Installer.InstallDir);
        // Two bytes are enough for this test, because the file is only ever deleted and never
        // started.
        File.WriteAllText(Installer.InstalledExe, "MZ");
        Installer.Register(true);
        // A fresh diary line guarantees that DataDir exists, so the assertion below shows that
        // Uninstall removed it and did not just find it absent.
        App.Log("antes de desinstalar");

        Installer.Uninstall(quiet: true);
        Assert.False(Directory.Exists(Installer.InstallDir));
        Assert.False(Directory.Exists(App.DataDir));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
    }

    [Fact]
    public void AFailedInstallIsLoggedAndTheRunGoesOnInPlace()
    {
        var programs = Path.GetDirectoryName(Installer.InstallDir)!;
        if (Directory.Exists(programs)) Directory.Delete(programs, true);
        // A plain file at the parent path makes Directory.CreateDirectory(InstallDir) throw.
        // Installer catches that, logs it and returns false, and quietUi keeps the message box
        // away. The finally block deletes the file so later tests can create the folder.
        File.WriteAllText(programs, "");   // um arquivo onde a pasta teria de estar
        try
        {
            Assert.False(Installer.InstallAndRelaunch(Array.Empty<string>(), quietUi: true, apply: true));
            Assert.Contains("instalação falhou", File.ReadAllText(App.LogFile));
        }
        finally { File.Delete(programs); }
    }
}
