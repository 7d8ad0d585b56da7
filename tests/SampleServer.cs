using System.IO;
using System.Text;

/// <summary>
/// A small Mir server folder for tests: Root\Mir200\{!Setup.txt, M2Server.exe} and
/// Mir200\Envir with the list files and one script in each script folder. Scripts are GBK
/// unless written with Write(..., utf8: true).
/// </summary>
internal sealed class SampleServer
{
    public readonly string Root, Envir;

    public SampleServer(string parent, string name = "Zone1", string zone = "测试一区")
    {
        Root = Path.Combine(parent, name);
        Envir = Path.Combine(Root, "Mir200", "Envir");
        Write("Mir200/!Setup.txt", "[Server]\r\nServerName=" + zone + "\r\n");
        Write("Mir200/M2Server.exe", "MZ");
        Write("Mir200/Envir/MapInfo.txt", "[0 比奇省] SAFE\r\n[3 盟重省] FIGHT\r\n");
        Write("Mir200/Envir/MonGen.txt", ";地图 X Y 怪物 范围 数量 时间\r\n0 100 120 鸡 10 5 1\r\n3 330 330 半兽人 20 8 2\r\n");
        Write("Mir200/Envir/Merchant.txt", "Shop 0 100 100 商人 0 1 0\r\n");
        Write("Mir200/Envir/MapQuest.txt", "");
        Write("Mir200/Envir/Market_Def/Shop-0.txt", "[@main]\r\n#SAY\r\n欢迎光临 <去盟重/@go>\\\r\n\r\n[@go]\r\n#IF\r\nCHECKLEVEL 10\r\n#ACT\r\nMAPMOVE 3 330 330\r\nGOTO @done\r\n");
        Write("Mir200/Envir/QuestDiary/Common.txt", "[@done]\r\n#ACT\r\nSENDMSG 6 已传送\r\n");
        Write("Mir200/Envir/MapQuest_Def/QManage.txt", "[@Login]\r\n#ACT\r\nSET [100] 1\r\nMOV P1 5\r\n");
        Write("Mir200/Envir/MonItems/鸡.txt", "#CHILD 01 RANDOM\r\n(\r\n1/10 鸡肉\r\n)\r\n1/2 羽毛\r\n");
    }

    /// <summary>Writes a file under Root, creating its folders; the path uses '/'.</summary>
    public string Write(string relative, string text, bool utf8 = false)
    {
        string path = Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, (utf8 ? new UTF8Encoding(false) : Encoding.GetEncoding(936)).GetBytes(text));
        return path;
    }
}
