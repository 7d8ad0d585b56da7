/*
 * Saves settings from one ConfigManager to a temporary conf.ini, loads them into a second instance
 * and compares them, then checks that a cleared server list stays empty after another save. The
 * static ConfigPath is swapped for the test and restored in finally, where the temporary folder is
 * also deleted.
 */
using System.IO;
using MirScriptEditor;
using Xunit;

public class ConfigManagerTests
{
    [Fact]
    public void SavedSettingsComeBackOnLoad()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mse-cfg-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string old = ConfigManager.ConfigPath;
        ConfigManager.ConfigPath = Path.Combine(dir, "conf.ini");
        try
        {
            var cfg = new ConfigManager { WordWrap = true, FontSize = 15, CurServerDir = dir };
            cfg.ServerList.Add(dir);
            // The first two Save arguments are 900 and 700, and the loaded WinWidth must read back
            // 900.
            cfg.Save(900, 700, 0);
            var loaded = new ConfigManager();
            loaded.Load();
            Assert.True(loaded.WordWrap);
            Assert.Equal(15, loaded.FontSize);
            Assert.Equal(900, loaded.WinWidth);
            Assert.Equal(dir, loaded.CurServerDir);
            Assert.Equal(new[] { dir }, loaded.ServerList.ToArray());
            // A server removed again after a full save is dropped from the file by the next one.
            cfg.ServerList.Clear();
            cfg.Save(900, 700, 0);
            loaded.Load();
            Assert.Empty(loaded.ServerList);
        }
        finally { ConfigManager.ConfigPath = old; Directory.Delete(dir, true); }
    }
}
