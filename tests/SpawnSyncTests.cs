/*
 * Tests for the monster spawn editor, for document sync between servers, and for the MonGen and
 * map file parsing behind them. WriteMap builds an artificial map file so that grid reading can be
 * checked without real data. The UI tests drive MapSpawnEditor and the sync dialog through
 * Ui.Dialogs handlers, which use flags or a step counter because the same dialog comes back
 * several times. The last two tests call MapSpawnData directly: Parse keeps row lines and map
 * headers, Render reproduces the input until a field changes, and ReadGrid accepts a file only
 * when its size matches its header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

public class SpawnSyncTests
{
    /// <summary>
    /// Code page 936, the encoding SampleServer uses unless told to write UTF-8.
    /// </summary>
    static readonly Encoding Gbk = Encoding.GetEncoding(936);

    // A .map file: 52-byte header starting with width and height, then width*height tiles,
    // column by column; blocked tiles get the high bit of their second byte.
    static string WriteMap(string path, int width, int height, int tile, int extra = 0, params Point[] blocked)
    {
        // Total size is 52 + width*height*tile + extra; for example, a 200x150 map with 12-byte
        // tiles takes 52 + 360000 bytes.
        byte[] data = new byte[52 + width * height * tile + extra];
        BitConverter.GetBytes((ushort)width).CopyTo(data, 0);
        BitConverter.GetBytes((ushort)height).CopyTo(data, 2);
        // Tiles are stored column by column: tile (1,0) of a 3x2 map with 12-byte tiles starts at
        // 52 + (1*2+0)*12 = 76, so byte 77 is set to 0x80.
        foreach (Point p in blocked) data[52 + (p.X * height + p.Y) * tile + 1] = 0x80;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Every descendant control, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    [Fact]
    public void VisualSpawnDragSavesOnlyTheMovedTokensWithABackup()
    {
        Ui.WithMainForm((form, home) =>
        {
            SampleServer server = new SampleServer(home);
            // A map file for map 0, so the editor has a grid to show.
            WriteMap(Path.Combine(server.Root, "Mir200", "Map", "0.map"), 200, 150, 12);
            Ui.Get<ConfigManager>(form, "_cfg").CurServerDir = server.Root;
            string monGen = Path.Combine(server.Envir, "MonGen.txt");
            // Original bytes, compared later with both the rewritten file and the backup.
            byte[] before = File.ReadAllBytes(monGen);
            bool started = false, saved = false;
            using (new Ui.Dialogs(f =>
            {
                if (f is MapSpawnEditor)
                {
                    // After the save report, the editor is cancelled on its next visit.
                    if (saved) return DialogResult.Cancel;
                    if (!started)
                    {
                        started = true;
                        // The first map (0) is shown; its first point is dropped at 20,30.
                        Ui.Call(f, "MovePoint", 0, new Point(20, 30));
                        // The save is posted to run after this handler returns, so the 确认保存
                        // question it raises reaches the handler too.
                        f.BeginInvoke((Action)(() => Ui.Call(f, "SaveChanges")));
                    }
                    return null;
                }
                // Confirms the save; any other non-editor dialog is taken as the save report and
                // sets saved.
                if (f.Text == "确认保存") return DialogResult.Yes;
                saved = true;
                return DialogResult.OK;
            }))
                Ui.Call(form, "OpenVisualSpawn");

            Assert.True(saved);
            // Only the X and Y tokens of the chicken row change; the rest matches the original
            // decoded as GBK.
            Assert.Equal(Gbk.GetString(before).Replace("0 100 120 鸡", "0 20 30 鸡"), Gbk.GetString(File.ReadAllBytes(monGen)));
            // Exactly one MonGen.*.bak file holds the bytes from before the save, and no *.tmp
            // file is left behind.
            string backup = Assert.Single(Directory.GetFiles(server.Envir, "MonGen.*.bak"));
            Assert.Equal(before, File.ReadAllBytes(backup));
            Assert.Empty(Directory.GetFiles(server.Envir, "*.tmp"));
        });
    }

    [Fact]
    public void SyncWritesTickedServersInTheirOwnEncodingWithBackup()
    {
        Ui.WithMainForm((form, home) =>
        {
            string drive = Path.Combine(home, "drive");
            SampleServer source = new SampleServer(drive, "Zone1", "一区");
            SampleServer different = new SampleServer(drive, "Zone2", "二区");
            // Three servers under one folder: the source, one whose copy differs and is stored as
            // UTF-8, and one whose copy is deleted.
            SampleServer missing = new SampleServer(drive, "Zone3", "三区");
            const string relative = "Mir200/Envir/Market_Def/Shop-0.txt";
            string text = "[@main]\r\n#SAY\r\n新的欢迎词\r\n";
            string path = source.Write(relative, text);
            string old = different.Write(relative, "[@main]\r\n#SAY\r\n旧的\r\n", utf8: true);
            byte[] oldBytes = File.ReadAllBytes(old);
            File.Delete(Path.Combine(missing.Root, relative));
            form.OpenFileExternal(path);
            TabPage page = Ui.Get<TabControl>(form, "_centerTabs").SelectedTab;

            int step = 0;
            var states = new Dictionary<string, string>();
            string result = null;
            using (new Ui.Dialogs(f =>
            {
                // The confirmation is accepted; any other dialog's title goes into result and is
                // closed, so it would show up in the final assertion.
                if (f.Text == "确认同步") return DialogResult.OK;
                if (f.Text != "同步文档到其他服务端") { result = f.Text; return DialogResult.OK; }
                ComboBox drives = All(f).OfType<ComboBox>().Single();
                ListView list = All(f).OfType<ListView>().Single();
                Label status = All(f).OfType<Label>().Last();
                if (step == 0)
                {
                    // The folder stands for a drive, so the scan stays inside the sample.
                    drives.Items.Add(drive);
                    drives.SelectedItem = drive;
                    step = 1;
                }
                else if (step == 1 && status.Text.StartsWith("找到"))
                {
                    // Records each row's state column by server root, then ticks every row.
                    foreach (ListViewItem item in list.Items) { states[item.SubItems[1].Text] = item.SubItems[2].Text; item.Checked = true; }
                    Button apply = All(f).OfType<Button>().Single(b => b.Text == "同步勾选项");
                    // Posted so that the sync runs after this handler returns and its confirmation
                    // dialog gets answered.
                    f.BeginInvoke((Action)apply.PerformClick);
                    step = 2;
                }
                else if (step == 2 && status.Text.StartsWith("处理"))
                {
                    result = status.Text;
                    return DialogResult.Cancel;
                }
                return null;
            }))
                Ui.Call(form, "SyncDocument", page);

            // Both ticked rows were processed, and none failed.
            Assert.Equal("处理 2 项，失败 0 项", result);
            // The source is not listed; the other two servers show 不同 and 缺失.
            Assert.Equal(new Dictionary<string, string> { { different.Root, "不同" }, { missing.Root, "缺失" } }, states);
            // Each target keeps its own encoding: the existing UTF-8 copy is written as UTF-8
            // without a byte order mark, and the new file as GBK.
            Assert.Equal(new UTF8Encoding(false).GetBytes(text), File.ReadAllBytes(old));
            Assert.Equal(Gbk.GetBytes(text), File.ReadAllBytes(Path.Combine(missing.Root, relative)));
            // One .bak file next to the changed file keeps its old UTF-8 bytes.
            string backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(old), "*.bak"));
            Assert.Equal(oldBytes, File.ReadAllBytes(backup));
        });
    }

    [Fact]
    public void MonGenRowsAndMapHeadersParseAndRenderOnlyChangedTokens()
    {
        string monGen =
            "; 地图 X Y 怪物 范围 数量 时间\r\n" +
            "# 0 1 2 注释 3 4 5\r\n" +
            "0 10 12 鸡 10 5 1\r\n" +
            "3\t30  33 半兽人 20 8 2 x 249 ;备注\r\n" +
            "0 1 2 鹿 3 4 5 // 6 7 8\n" +
            "0 1 2 鹿 3 4\r\n" +
            "0 -1 2 鹿 3 4 5\r\n" +
            "D9 1 2 蛇 1 1 99999999999\r\n" +
            "E1 1 2 蛇 1 1 1";
        MapSpawnData data = MapSpawnData.Parse(monGen,
            "[0 比奇省] SAFE\r\n[D001|D2001 沃玛寺庙]\r\n[D001|D2002 别的]\r\n[3|3.map 盟重]\r\n[3|3 再次]\r\n[CON.txt 坏]\r\n");

        Assert.Equal(new[] { 3, 4, 5, 9 }, data.Rows.Select(r => r.Line));
        Assert.Equal(3, data.Unrecognized);
        // A numeric token after the seven fields becomes the colour code, while the x before it
        // does not; the row ending in // 6 7 8 has no colour code.
        Assert.Equal("249", data.Rows[1].ColorCode);
        Assert.Null(data.Rows[2].ColorCode);
        var maps = data.Maps.ToDictionary(m => m.Id);
        // Maps in order of first appearance: the MapInfo headers, then E1, known only from MonGen.
        // D001 and 3 appear once despite having two headers each, and D9 is absent because its row
        // was refused.
        Assert.Equal(new[] { "0", "D001", "3", "CON.txt", "E1" }, data.Maps.Select(m => m.Id));
        Assert.Equal("比奇省", maps["0"].Title);
        Assert.Equal("0.map", MapSpawnData.MapFileName(maps["0"]));
        // The two D001 headers name different files, so D001 is a conflict with no file name; 3
        // and 3.map name the same file, so there is no conflict.
        Assert.True(maps["D001"].Conflict);
        Assert.Null(MapSpawnData.MapFileName(maps["D001"]));
        Assert.False(maps["3"].Conflict);
        Assert.Equal("3.map", MapSpawnData.MapFileName(maps["3"]));
        Assert.Null(MapSpawnData.MapFileName(maps["CON.txt"]));
        // A map known only from MonGen has no base name.
        Assert.Null(maps["E1"].BaseName);

        // Unchanged data renders to the very same string instance.
        Assert.Same(monGen, data.Render());
        data.Rows[0].X = 7;
        data.Rows[1].Name = "半兽人王";
        // A colour code on a row that had none is written after the time as 0 and then 5, ahead of
        // the // text.
        data.Rows[2].ColorCode = "5";
        // Only the changed tokens are rewritten; tabs, double spaces and trailing text stay as
        // they were.
        Assert.Equal(monGen
            .Replace("0 10 12 鸡", "0 7 12 鸡")
            .Replace("3\t30  33 半兽人 ", "3\t30  33 半兽人王 ")
            .Replace("鹿 3 4 5 // 6", "鹿 3 4 5 0 5 // 6"), data.Render());
        data.Rows[1].Name = "半兽 人";
        // A name containing a space cannot be written as one token, so Render throws.
        Assert.Throws<InvalidOperationException>(() => data.Render());
    }

    [Fact]
    public void MapFileIsReadOnlyWhenThePayloadIsWidthTimesHeightTiles()
    {
        string dir = Ui.TempDir();
        // A 3x2 map with 12-byte tiles, blocked at (1,0) and (2,1).
        MapSpawnData.Grid grid = MapSpawnData.ReadGrid(WriteMap(Path.Combine(dir, "a.map"), 3, 2, 12, 0, new Point(1, 0), new Point(2, 1)));
        Assert.Equal(3, grid.Width);
        Assert.Equal(2, grid.Height);
        Assert.True(grid.IsBlocked(1, 0));
        Assert.True(grid.IsBlocked(2, 1));
        Assert.False(grid.IsBlocked(0, 1));
        Assert.False(grid.IsBlocked(1, 1));
        // A point past the width counts as blocked.
        Assert.True(grid.IsBlocked(3, 0));
        // 14-byte tiles are accepted as well.
        Assert.NotNull(MapSpawnData.ReadGrid(WriteMap(Path.Combine(dir, "b.map"), 3, 2, 14)));
        // One spare byte, a 13-byte tile, or zero width with 24 bytes after the header each make
        // ReadGrid return null.
        Assert.Null(MapSpawnData.ReadGrid(WriteMap(Path.Combine(dir, "c.map"), 3, 2, 12, 1)));
        Assert.Null(MapSpawnData.ReadGrid(WriteMap(Path.Combine(dir, "d.map"), 3, 2, 13)));
        Assert.Null(MapSpawnData.ReadGrid(WriteMap(Path.Combine(dir, "e.map"), 0, 2, 12, 24)));
        // 51 bytes, one short of the 52-byte header.
        File.WriteAllBytes(Path.Combine(dir, "f.map"), new byte[51]);
        Assert.Null(MapSpawnData.ReadGrid(Path.Combine(dir, "f.map")));
    }
}
