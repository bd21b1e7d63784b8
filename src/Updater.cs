/*
 * Keeps the app up to date on its own. A background loop fetches a JSON index from the first URL
 * that answers and, if the index lists a higher build code, downloads that build into the data
 * folder. The download is checked for size, SHA-256 and an executable header, then recorded in a
 * pending JSON file. At the next start (ApplyOnStart) or at exit (ApplyOnExit), the record and the
 * file are checked again and the new exe is launched. Nothing runs until Init is called with on
 * set to true, because enabled starts false. The busy flag, the pending file and the timestamp
 * file are shared between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelmeVio;

internal static class Updater
{
    /// <summary>O arquivo que esta versão instala nela.</summary>
    private sealed class Pending
    {
        /// <summary>
        /// Build number compared with App.Code; a record whose code is at or below the running
        /// build counts as already installed.
        /// </summary>
        public int code { get; set; }
        public string version { get; set; } = "";
        public long size { get; set; }
        public string sha256 { get; set; } = "";
        public string file { get; set; } = "";     // caminho COMPLETO do .exe
        public int tries { get; set; }             // se o .exe travar na hora de abrir
    }

    /// <summary>
    /// Default System.Text.Json matching is case-sensitive, so these lowercase property names must
    /// equal the index's JSON keys exactly, and the same holds for Pending.
    /// </summary>
    private sealed class LatestInfo
    {
        public string? version { get; set; }
        public int code { get; set; }
        public long size { get; set; }
        public string? sha256 { get; set; }
        public string? url { get; set; }
    }

    private static readonly string[] DefaultUrls = {
        "https://updates.example/windows/latest.json",
        "https://updates-mirror.example/windows/latest.json",
    };
    /// <summary>
    /// Tried in order by CheckAsync; Init replaces the whole list with a single override URL.
    /// </summary>
    private static string[] urls = DefaultUrls;

    /// <summary>
    /// 400 × 1,048,576 = 419,430,400 bytes; an index announcing a larger size is rejected before
    /// any download.
    /// </summary>
    private const long MaxSize = 400L << 20;              // 400 MB
    /// <summary>
    /// Non-forced checks return early while the stamp file was written less than this long ago.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromHours(6);
    private static string Dir => Path.Combine(App.DataDir, "update");
    private static string PendingFile => Path.Combine(Dir, "pendente.json");
    private static string StampFile => Path.Combine(Dir, "ultima-consulta.txt");

    private const int MaxApplyTries = 3;

    private static bool enabled;
    /// <summary>
    /// Set through Interlocked.Exchange, so a second CheckAsync started while one runs returns at
    /// once instead of downloading in parallel.
    /// </summary>
    private static int busy;   // 0 = livre, 1 = checando ou baixando

    public static void Init(bool on, string overrideUrl)
    {
        enabled = on;
        // A blank or whitespace-only override keeps the default list.
        if (!string.IsNullOrWhiteSpace(overrideUrl))
            urls = new[] { overrideUrl.Trim() };
        if (!on) return;

        var p = ReadPending();
        // Once the running build has reached the recorded code, the record and any downloaded exe
        // are stale, and Clear removes both.
        if (p is not null && p.code <= App.Code)
        {
            App.Log($"atualização: {p.version} ({p.code}) já instalada; limpando");
            Clear();
        }
    }

    /// <summary>Roda bem no começo do Main, antes de criar a janela.
    /// Se já tem atualização baixada, abre ela e fecha este.</summary>
    public static bool ApplyOnStart(string[] args)
    {
        if (!enabled) return false;
        var p = ReadyPending();
        if (p is null) return false;

        // The count is saved before launching, so a new build that crashes on open still uses up
        // one of its tries.
        p.tries++;
        WritePending(p);

        // With MaxApplyTries 3, the fourth open gives up, so a broken build is tried at most three
        // times. The exe goes, but the entry stays as the record, so the same build is not
        // downloaded again.
        if (p.tries > MaxApplyTries)
        {
            App.Log($"atualização: {p.version} falhou {MaxApplyTries} vezes; desistindo desta versão");
            try { File.Delete(p.file); } catch { }
            return false;
        }

        App.Log($"atualização: instalando {p.version} ({p.code}) na abertura");
        try
        {
            var psi = new ProcessStartInfo(p.file)
            {
                UseShellExecute = false,
                WorkingDirectory = Dir,
            };
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            // The flag is appended after the original arguments, which are passed through in
            // order.
            psi.ArgumentList.Add("--updated");
            Process.Start(psi);
            return true;
        }
        catch (Exception e)
        {
            App.Log("atualização: não abriu o .exe novo: " + e.Message);
            return false;
        }
    }

    /// <summary>Roda depois que a janela e a TV fecharam. Não espera (a janela já
    /// se foi): dispara o instalador, que espera o PID e faz o resto.</summary>
    public static void ApplyOnExit()
    {
        if (!enabled) return;
        var p = ReadyPending();
        if (p is null) return;

        App.Log($"atualização: instalando {p.version} ({p.code}) ao fechar");
        try
        {
            // Only the flag is passed, not the original arguments, and this process does not wait
            // for the new one.
            Process.Start(new ProcessStartInfo(p.file, "--apply-update")
            {
                UseShellExecute = false,
                WorkingDirectory = Dir,
            });
        }
        catch (Exception e)
        {
            App.Log("atualização: não abriu o .exe novo ao fechar: " + e.Message);
        }
    }

    /// <summary>A atualização guardada, confirmada (existe, bate o tamanho e o hash) —
    /// senão apaga e devolve null (a desistida fica só como registro).</summary>
    private static Pending? ReadyPending()
    {
        var p = ReadPending();
        if (p is null) return null;

        // Checks run in this order: obsolete code, then given-up tries, then the file itself, so a
        // given-up record survives without its exe.
        if (p.code <= App.Code)
        {
            Clear();
            return null;
        }
        if (p.tries > MaxApplyTries) return null;   // versão desistida: só o registro

        try
        {
            var fi = new FileInfo(p.file);
            // The file must sit directly in Dir, compared case-insensitively. A path in a
            // subfolder of Dir or anywhere else fails, and the record is cleared.
            if (!fi.Exists || fi.Length != p.size
                || !string.Equals(Path.GetDirectoryName(fi.FullName),
                    Path.GetFullPath(Dir), StringComparison.OrdinalIgnoreCase))
                throw new Exception("arquivo ausente ou tamanho diferente");

            using var fs = File.OpenRead(p.file);  // confere o hash de novo
            // Convert.ToHexString yields uppercase, so the result is lowercased to match the
            // lowercase hash stored by CheckAsync.
            if (Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant() != p.sha256)
                throw new Exception("sha256 diferente");
            return p;
        }
        catch (Exception e)
        {
            App.Log($"atualização: pendente inválida ({e.Message}); apagando");
            Clear();
            return null;
        }
    }

    public static void StartBackground()
    {
        if (!enabled) return;
        // The first check comes 15 seconds after start, then one each hour. Because these checks
        // are not forced, the 6-hour stamp makes most hourly passes return early.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            while (true)
            {
                try { await CheckAsync(false); } catch (Exception e) { App.Log("atualização: " + e.Message); }
                await Task.Delay(TimeSpan.FromHours(1));
            }
        });
    }

    /// <summary>Consulta o índice (o primeiro que responder). Se a versão
    /// do servidor for maior e ainda não foi baixada: baixa, confere o hash
    /// gravado no índice, e guarda. Qualquer falha: tenta de novo mais tarde.</summary>
    public static async Task CheckAsync(bool force)
    {
        // The early return happens outside the try, so finally does not reset a flag this call
        // never took.
        if (!enabled || Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            Directory.CreateDirectory(Dir);
            if (!force && File.Exists(StampFile)
                && DateTime.UtcNow - File.GetLastWriteTimeUtc(StampFile) < MinInterval)
                return;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PelmeVio-Windows/" + App.Version);
            LatestInfo? info = null;
            Uri? from = null;
            foreach (var u in urls)
            {
                try
                {
                    var uri = new Uri(u);
                    using var r = await http.GetAsync(uri);
                    // A 404 ends the whole check without trying the mirror, and touching the stamp
                    // holds off the next check for 6 hours.
                    if (r.StatusCode == HttpStatusCode.NotFound)   // nada publicado neste host
                    {
                        Touch();
                        App.Log($"atualização: nada publicado em {uri.Host}");
                        return;
                    }
                    r.EnsureSuccessStatusCode();
                    // A body of literal null deserializes to null; from is still set and the loop
                    // breaks, so the method returns below without touching the stamp.
                    info = JsonSerializer.Deserialize<LatestInfo>(await r.Content.ReadAsStringAsync());
                    from = uri;
                    break;
                }
                catch (Exception e) { App.Log($"atualização: consulta em {u} falhou: {e.Message}"); }
            }
            // The stamp is not touched here, so the next hourly pass tries again.
            if (info is null || from is null) return;   // sem internet ou nada publicado
            Touch();

            if (info.code <= App.Code)
            {
                App.Log($"atualização: em dia ({App.Version} / {App.Code}; servidor {info.code})");
                return;
            }
            // The hash must be exactly 64 hex digits after lowercasing, and the size must be
            // between 1 byte and MaxSize.
            var sha = (info.sha256 ?? "").ToLowerInvariant();
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)
                || info.size <= 0 || info.size > MaxSize)
            {
                App.Log("atualização: índice inválido");
                return;
            }
            if (!Uri.TryCreate(from, info.url ?? "/windows", out var dl)
                || !string.Equals(dl.Host, from.Host, StringComparison.OrdinalIgnoreCase)
                || dl.Scheme != from.Scheme || (dl.Scheme != "https" && dl.Scheme != "http"))
            {
                App.Log("atualização: endereço de download recusado: " + info.url);
                return;
            }

            var pend = ReadPending();
            // The same version with the same hash is already downloaded and still verifies, or was
            // given up, so it is not fetched again.
            if (pend is not null && pend.code == info.code && pend.sha256 == sha
                && (pend.tries > MaxApplyTries || ReadyPending() is not null))
                return;

            App.Log($"atualização: baixando {info.version} ({info.code}, {info.size / 1048576} MB) de {dl.Host}");
            // The file name carries the build code; the download goes to a .part file first.
            var final = Path.Combine(Dir, "PelmeVio-" + info.code + ".exe");
            var part = final + ".part";
            // The pattern matches both finished .exe files and leftover .exe.part files. The
            // record is removed too, so it never points at a deleted exe while the download runs.
            foreach (var f in Directory.GetFiles(Dir, "PelmeVio-*.exe*"))   // de versões antigas
                try { File.Delete(f); } catch { }
            try { File.Delete(PendingFile); } catch { }

            // A separate client with a 30-minute timeout is used for the large body.
            // ResponseHeadersRead streams the body instead of buffering it all in memory.
            using var dlHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            dlHttp.DefaultRequestHeaders.UserAgent.ParseAdd("PelmeVio-Windows/" + App.Version);
            using var r2 = await dlHttp.GetAsync(dl, HttpCompletionOption.ResponseHeadersRead);
            r2.EnsureSuccessStatusCode();
            using var src = await r2.Content.ReadAsStreamAsync();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            var head = new byte[2];
            using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                var buf = new byte[65536];
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    // The first two bytes are copied even when they arrive in separate reads. A
                    // first read of 1 byte fills head[0], and the next read fills head[1].
                    if (total < 2)
                        for (var k = 0; k < n && total + k < 2; k++)
                            head[total + k] = buf[k];
                    total += n;
                    // The check runs before the write, so the .part file never holds more than the
                    // announced size.
                    if (total > info.size) throw new Exception("maior que o anunciado");
                    hash.AppendData(buf, 0, n);
                    await dst.WriteAsync(buf.AsMemory(0, n));
                }
            }
            var got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // Checked in order: exact size, then hash, then the executable header.
            if (total != info.size) throw new Exception($"tamanho {total} != {info.size}");
            if (got != sha) throw new Exception("sha256 não confere");
            // 'M','Z' are the first two bytes of a Windows executable.
            if (head[0] != 'M' || head[1] != 'Z') throw new Exception("não é um .exe");

            // The record is written only after the verified file is in place, with tries starting
            // at 0.
            File.Move(part, final, true);
            WritePending(new Pending { code = info.code, version = info.version ?? "", size = info.size, sha256 = sha, file = final });
            App.Log($"atualização: {info.version} ({info.code}) pronta; instala ao fechar o PelmeVio ou na próxima abertura");
        }
        catch (Exception e)
        {
            App.Log("atualização: falhou (" + e.Message + "); tenta de novo mais tarde");
            // Only .part files are removed here; a finished exe from an earlier run is left alone.
            try { foreach (var f in Directory.GetFiles(Dir, "*.part")) File.Delete(f); } catch { }
        }
        finally { Interlocked.Exchange(ref busy, 0); }
    }

    /// <summary>
    /// Throttling reads only the file's write time, not the text written into it.
    /// </summary>
    private static void Touch() { try { File.WriteAllText(StampFile, DateTime.UtcNow.ToString("o")); } catch { } }

    private static Pending? ReadPending()
    {
        // A missing, unreadable or malformed file is treated as having no pending update.
        try { return File.Exists(PendingFile) ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingFile)) : null; }
        catch { return null; }
    }

    private static void WritePending(Pending p)
    { try { File.WriteAllText(PendingFile, JsonSerializer.Serialize(p)); } catch { } }

    private static void Clear()
    {
        // Removes the record and every downloaded or partial PelmeVio-*.exe file in the update
        // folder.
        try { File.Delete(PendingFile); } catch { }
        try
        {
            if (Directory.Exists(Dir))
                foreach (var f in Directory.GetFiles(Dir, "PelmeVio-*.exe*"))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }
}
