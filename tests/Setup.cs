using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeVio.Tests;

internal static class Setup
{
    /// <summary>DataDir e a pasta de instalação numa pasta temporária (no Mono, LocalApplicationData = XDG_DATA_HOME).</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelmevio-testes");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(dir).FullName);
    }

    /// <summary>Processa a fila de mensagens da janela até a condição valer (no máximo 60 s).</summary>
    internal static void WaitFor(Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); !done() && DateTime.UtcNow < until; Thread.Sleep(10))
            Application.DoEvents();
        Assert.True(done());
    }
}
