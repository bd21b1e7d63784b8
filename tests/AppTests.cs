/*
 * Checks three pieces of shared app code against real files under the temporary data folder that
 * Setup points to. The diary must keep every line written at once from many threads. The device
 * script must carry values as JSON. The prepared web folder must be rebuilt only when its stored
 * key stops matching.
 */
using System.Text.Json;
using Xunit;

namespace PelmeVio.Tests;

public class AppTests
{
    [Fact]
    public void LogKeepsEveryDatedLineWrittenFromManyThreads()
    {
        // The 40 lines are written in parallel so that they contend for the lock in App.Log.
        // Assert.Single then requires each line to appear exactly once, under the date-and-time
        // prefix.
        Parallel.For(0, 40, i => App.Log("linha " + i));
        var lines = File.ReadAllLines(App.LogFile);
        for (var i = 0; i < 40; i++)
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d", Assert.Single(lines, l => l.EndsWith(" linha " + i)));
    }

    [Fact]
    public void NativeScriptEncodesEveryValueAndNamesTheApiOnlyWhenGiven()
    {
        static JsonElement Object(string? api)
        {
            var script = DeviceInfo.NativeScript(api);
            // Takes the text from the first '{' up to the trailing ';', which is exactly the
            // serialized object after "window.PelmeVioNative = ".
            return JsonDocument.Parse(script.Substring(script.IndexOf('{')).TrimEnd(';')).RootElement;
        }
        // Quotes, a newline and "</script>" must all come back unchanged, which proves the value
        // went through the JSON encoder and not into the script as raw text.
        const string api = "http://127.0.0.1:9/\"api\"\n</script>";
        Assert.Equal(api, Object(api).GetProperty("api").GetString());
        Assert.Equal("windows", Object(api).GetProperty("platform").GetString());
        Assert.False(Object(null).TryGetProperty("api", out _));
        Assert.False(Object("").TryGetProperty("api", out _));
    }

    [Fact]
    public void WebContentIsReusedUntilItsKeyChanges()
    {
        var dir = WebContent.Prepare()!;
        var marker = Path.Combine(dir, "marca");
        var keyFile = Path.Combine(dir, ".versao");
        File.WriteAllText(marker, "");
        // The second Prepare must hand back the same folder untouched, so the marker file written
        // into it survives.
        Assert.Equal(dir, WebContent.Prepare());
        Assert.True(File.Exists(marker));

        var key = File.ReadAllText(keyFile);
        // Overwriting the key with anything else forces a rebuild. The marker disappears, the
        // original key is written back and index.html is present again.
        File.WriteAllText(keyFile, "outra");
        Assert.Equal(dir, WebContent.Prepare());
        Assert.False(File.Exists(marker));
        Assert.Equal(key, File.ReadAllText(keyFile));
        Assert.True(File.Exists(Path.Combine(dir, "index.html")));
    }
}
