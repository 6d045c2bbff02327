/*
 * Runs an end-to-end self-test of the zip packing and unpacking code, and holds the program's
 * entry point. Run builds a scratch tree under a root folder, packs it with ZipOps, reads it back
 * and extracts it with ZipReader. It then probes skip and overwrite modes, path-escape rejection,
 * a hand-built GBK-named archive, store mode, empty input, name clashes, size text and a non-zip
 * file. Every assertion goes through Check, which tallies into static counters and a report that
 * is printed and saved under the root. Main picks self-test, command-line pack, command-line
 * extract or the window by the first argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace DranoRia {

public static class ZipSelfTest {
    /// <summary>
    /// Shared by Check and Run; Run resets all three at its start, so each run reports only its own
    /// results.
    /// </summary>
    private static int _pass, _fail;
    private static List<string> _lines = new List<string>();

    /// <summary>
    /// Compares by ToString text, so a long -1 against an int 6, or bool True against true,
    /// compares by printed value rather than by type; null on either side counts as an empty
    /// string.
    /// </summary>
    private static void Check(string name, object got, object want) {
        bool ok = string.Equals(got == null ? "" : got.ToString(),
                                want == null ? "" : want.ToString());
        if (ok) { _pass++; _lines.Add("  [ok] " + name); return; }
        _fail++;
        // String concatenation prints a null got or want as nothing, so a failing line may end in
        // a bare "want=".
        _lines.Add("  [!!] " + name + "  got=" + got + " want=" + want);
    }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise; Main hands this straight to
    /// Environment.Exit.
    /// </summary>
    public static int Run(string dir) {
        _pass = 0; _fail = 0;
        _lines = new List<string>();
        _lines.Add("压缩解压 自测 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // With no dir given, a fixed folder under the temp path is used; either way the folder is
        // deleted recursively below, so any existing contents are lost.
        string root = string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "gt-zip") : dir;
        try {
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);

            // 自己算一个已知值，不引用任何引擎常量
            byte[] abc = Encoding.ASCII.GetBytes("123456789");
            // CBF43926 is the standard CRC-32 check value for the ASCII digits 1 to 9, fed here
            // with a starting value of 0.
            Check("CRC32(\"123456789\")", ZipCrc.Update(0, abc, 0, abc.Length).ToString("X8"), "CBF43926");

            string src = Path.Combine(root, "素材");
            Directory.CreateDirectory(src);
            Directory.CreateDirectory(Path.Combine(src, "子目录"));
            File.WriteAllText(Path.Combine(src, "中文名 带空格.txt"), "你好，世界！", new UTF8Encoding(false));
            File.WriteAllBytes(Path.Combine(src, "空文件.bin"), new byte[0]);
            string big = Path.Combine(root, "重复内容.txt");
            StringBuilder bb = new StringBuilder();
            // 2000 lines of 64 letters plus CRLF give 132000 bytes of highly repetitive text for
            // the compression-ratio check.
            for (int i = 0; i < 2000; i++) bb.Append("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\r\n");
            File.WriteAllText(big, bb.ToString(), new UTF8Encoding(false));
            string empty = Path.Combine(root, "空目录");
            Directory.CreateDirectory(empty);
            // An even seconds value is used because zip DOS timestamps store seconds at 2-second
            // resolution, so 06 survives the round trip exactly.
            File.SetLastWriteTime(big, new DateTime(2020, 3, 4, 5, 6, 6));

            // 收集
            string cerr;
            List<ZipWriteItem> items = ZipOps.Collect(new List<string>{src,big,empty}, out cerr);
            Check("收集条目数（素材/ + 子目录/ + 2 文件 + 重复内容 + 空目录/）", items.Count, 6);

            // 打包
            string zipPath = Path.Combine(root, "测试包.zip");
            bool okC = ZipOps.Create(zipPath, items, CompressionLevel.Optimal, out cerr, null);
            Check("打包成功", okC, true);
            Check("打包无错误", cerr, "");
            long zLen = File.Exists(zipPath) ? new FileInfo(zipPath).Length : -1;
            Check("包已生成", zLen > 0, true);

            // 读回
            string rerr;
            List<ZipItem> list = ZipReader.Read(zipPath, out rerr);
            Check("读回无错误", rerr, "");
            Check("读回条目数", list.Count, 6);
            Check("中文名不乱码", HasName(list, "素材/中文名 带空格.txt"), true);
            Check("路径用正斜杠", HasName(list, "素材/子目录/"), true);
            Check("空目录条目在", HasName(list, "空目录/"), true);
            Check("空目录被识别为目录", IsDir(list, "空目录/"), true);

            // 重复内容的压缩比（deflate 压上去才成立）
            long bigP = -1, bigU = -1;
            long bigM = -1;
            foreach (ZipItem it in list)
                if (it.Name == "重复内容.txt") { bigP = it.Packed; bigU = it.Size; bigM = it.Method; }
            Check("大文本用 deflate", bigM, 8);
            // Integer division: with 132000 bytes uncompressed, the packed size must be positive
            // and below 26400.
            Check("重复内容被压小（< 1/5）", bigP > 0 && bigP < bigU / 5, true);

            // 解压
            string outDir = Path.Combine(root, "解出");
            string xerr;
            int skipped;
            int ok = ZipReader.ExtractAll(zipPath, outDir, false, out xerr, out skipped, null);
            // Only files are counted: the two files under the source folder plus the big text
            // file; the empty file still counts as extracted.
            Check("解出文件数（3 个文件，目录不算）", ok, 3);
            Check("解压无错误", xerr, "");
            Check("跳过 0 项", skipped, 0);

            string p1 = Path.Combine(outDir, "素材", "中文名 带空格.txt");
            Check("中文文件解出来了", File.Exists(p1), true);
            Check("内容一致", File.Exists(p1) ? File.ReadAllText(p1, Encoding.UTF8) : "", "你好，世界！");
            Check("空文件解出来了", File.Exists(Path.Combine(outDir, "素材", "空文件.bin")), true);
            long emptyLen = -1;
            // If the file is missing, the catch leaves -1 so the following check fails with a
            // readable value instead of throwing.
            try { emptyLen = new FileInfo(Path.Combine(outDir, "素材", "空文件.bin")).Length; } catch { }
            Check("空文件长度 0", emptyLen, 0);
            Check("空目录也建了", Directory.Exists(Path.Combine(outDir, "空目录")), true);
            Check("大文本内容一致", SameText(Path.Combine(outDir, "重复内容.txt"), big), true);

            // 时间戳
            DateTime st = DateTime.MinValue;
            // On failure MinValue stays in place and prints as year 0001, making the timestamp
            // check fail visibly.
            try { st = File.GetLastWriteTime(Path.Combine(outDir, "重复内容.txt")); } catch { }
            Check("修改时间还原（2020-03-04 05:06:06）", st.ToString("yyyy-MM-dd HH:mm:ss"), "2020-03-04 05:06:06");

            // 跳过已存在
            File.WriteAllText(p1, "我改过了", new UTF8Encoding(false));
            int skip2 = ZipReader.ExtractAll(zipPath, outDir, true, out xerr, out skipped, null);
            Check("跳过模式下不覆盖", File.ReadAllText(p1, Encoding.UTF8), "我改过了");
            // All three files already exist from the first extraction, so skip mode should write
            // none of them and report them as skipped.
            Check("跳过模式全命中已存在 → 解出 0", skip2, 0);
            Check("跳过项计数 > 0", skipped > 0, true);
            // Overwrite mode must restore the edited file, proving the skip run above was what
            // kept the change.
            int ovr = ZipReader.ExtractAll(zipPath, outDir, false, out xerr, out skipped, null);
            Check("覆盖模式恢复内容", File.ReadAllText(p1, Encoding.UTF8), "你好，世界！");
            Check("覆盖模式解出 3 个", ovr, 3);

            // 路径逃逸防御
            string sj;
            Check("拒绝 ../ 逃逸", ZipOps.SafeJoin(outDir, "../evil.txt", out sj), false);
            Check("拒绝嵌套逃逸", ZipOps.SafeJoin(outDir, "a/../../evil.txt", out sj), false);
            Check("拒绝盘符", ZipOps.SafeJoin(outDir, "C:/Windows/x.txt", out sj), false);
            // A leading slash is accepted and re-rooted under the target rather than rejected; the
            // next check relies on sj from this call.
            Check("绝对路径被收进目标目录", ZipOps.SafeJoin(outDir, "/etc/passwd", out sj), true);
            Check("绝对路径落在目标下", sj.StartsWith(Path.GetFullPath(outDir), StringComparison.OrdinalIgnoreCase), true);
            Check("正常相对路径", ZipOps.SafeJoin(outDir, "a/b/c.txt", out sj), true);

            // GBK 文件名 zip（按旧工具常见的做法手工造一个）
            string gbkZip = Path.Combine(root, "老包.zip");
            // The name uses a backslash, and the check on its read-back name expects a forward
            // slash, so the reader has to normalise separators.
            MakeGbkZip(gbkZip, "老照片\\2020 春节.jpg", Encoding.UTF8.GetBytes("JPEGDATA"));
            List<ZipItem> gl = ZipReader.Read(gbkZip, out rerr);
            Check("GBK 包读回 1 条", gl.Count, 1);
            Check("GBK 名字还原", gl.Count > 0 ? gl[0].Name : "", "老照片/2020 春节.jpg");
            string gOut = Path.Combine(root, "GBK解出");
            int gOk = ZipReader.ExtractAll(gbkZip, gOut, false, out xerr, out skipped, null);
            Check("GBK 包解出 1 个", gOk, 1);
            Check("GBK 文件名落地", File.Exists(Path.Combine(gOut, "老照片", "2020 春节.jpg")), true);

            // 不压缩模式（store）
            string storeZip = Path.Combine(root, "不压缩.zip");
            // The result is not checked here; store mode is judged by the entry method and the
            // archive size below.
            ZipOps.Create(storeZip, items, CompressionLevel.NoCompression, out cerr, null);
            List<ZipItem> sl = ZipReader.Read(storeZip, out rerr);
            int bigM2 = -1;
            foreach (ZipItem it in sl) if (it.Name == "重复内容.txt") { bigM2 = it.Method; }
            Check("不压缩模式用 store", bigM2, 0);
            Check("不压缩包更大", new FileInfo(storeZip).Length > new FileInfo(zipPath).Length, true);

            // 空包
            bool emptyOk = ZipOps.Create(Path.Combine(root, "空.zip"), new List<ZipWriteItem>(), CompressionLevel.Optimal, out cerr, null);
            // An empty item list must make Create return false and fill the error text.
            Check("没有内容时拒绝打包", emptyOk, false);
            Check("空包给提示", cerr.Length > 0, true);

            // 同批重名
            Directory.CreateDirectory(Path.Combine(root, "重名"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "1", new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(root, "重名", "a.txt"), "2", new UTF8Encoding(false));
            List<ZipWriteItem> dup = ZipOps.Collect(new List<string>{Path.Combine(root, "a.txt"), Path.Combine(root, "重名", "a.txt")}, out cerr);
            // The second file with the same base name is expected to get " (2)" before its
            // extension.
            Check("同批重名自动改名", dup.Count == 2 && dup[1].Name == "a (2).txt", true);

            // 大小
            Check("SizeText 1536", ZipOps.SizeText(1536), "1.5 KB");
            Check("SizeText 0", ZipOps.SizeText(0), "0 B");

            // 坏包
            string bad = Path.Combine(root, "坏包.zip");
            File.WriteAllBytes(bad, Encoding.ASCII.GetBytes("this is not a zip file at all"));
            ZipReader.Read(bad, out rerr);
            // Only checks that some error text comes back; the wording is not asserted.
            Check("非 zip 文件有明确提示", rerr.Length > 0, true);
        } catch (Exception e) {
            _fail++;
            _lines.Add("  [!!] 异常：" + e.Message);
        }

        _lines.Add("通过 " + _pass + " / " + (_pass + _fail));
        string text = string.Join("\r\n", _lines.ToArray()) + "\r\n";
        Console.WriteLine(text);
        try {
            // Recreated in case an exception struck before the root existed, so the report file
            // can still be written; the report is saved with a UTF-8 BOM.
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "selftest-zip.txt"), text, new UTF8Encoding(true));
        } catch { }
        return _fail == 0 ? 0 : 1;
    }

    private static bool HasName(List<ZipItem> list, string name) {
        foreach (ZipItem it in list) if (it.Name == name) return true;
        return false;
    }
    private static bool IsDir(List<ZipItem> list, string name) {
        foreach (ZipItem it in list) if (it.Name == name) return it.IsDir;
        return false;
    }
    private static bool SameText(string a, string b) {
        try { return File.ReadAllText(a, Encoding.UTF8) == File.ReadAllText(b, Encoding.UTF8); }
        catch { return false; }
    }

    /// <summary>手工造一个 GBK 文件名的 zip（通用标志位不设 bit11）。</summary>
    private static void MakeGbkZip(string path, string name, byte[] data) {
        // Code page 936 gives the legacy multibyte name bytes; with general-purpose flag bit 11
        // left clear, the reader has to decode them without the UTF-8 flag.
        byte[] nameBytes = Encoding.GetEncoding(936).GetBytes(name);
        uint crc = ZipCrc.Update(0, data, 0, data.Length);
        ushort date = 0x5021, time = 0;   // 2020-01-01 00:00:00
        using (FileStream s = new FileStream(path, FileMode.Create, FileAccess.Write)) {
            // 本地头
            ZipReader.W32(s, 0x04034B50);
            ZipReader.W16(s, 20);
            ZipReader.W16(s, 0);                 // 标志位
            // Method 0 is store, so the compressed and uncompressed sizes written below are both
            // the raw data length.
            ZipReader.W16(s, 0);
            ZipReader.W16(s, time);
            ZipReader.W16(s, date);
            ZipReader.W32(s, crc);
            ZipReader.W32(s, data.Length);
            ZipReader.W32(s, data.Length);
            ZipReader.W16(s, nameBytes.Length);
            ZipReader.W16(s, 0);
            s.Write(nameBytes, 0, nameBytes.Length);
            s.Write(data, 0, data.Length);
            // 中央目录头
            long cd = s.Position;
            ZipReader.W32(s, 0x02014B50);
            ZipReader.W16(s, 20);
            ZipReader.W16(s, 20);
            ZipReader.W16(s, 0);
            ZipReader.W16(s, 0);
            ZipReader.W16(s, time);
            ZipReader.W16(s, date);
            ZipReader.W32(s, crc);
            ZipReader.W32(s, data.Length);
            ZipReader.W32(s, data.Length);
            ZipReader.W16(s, nameBytes.Length);
            // Extra length, comment length, disk number and internal attributes, all zero.
            ZipReader.W16(s, 0);
            ZipReader.W16(s, 0);
            ZipReader.W16(s, 0);
            ZipReader.W16(s, 0);
            ZipReader.W32(s, 32);               // 外部属性（普通文件）
            // The local header offset is 0 because this entry is the first thing in the file.
            ZipReader.W32(s, 0);
            s.Write(nameBytes, 0, nameBytes.Length);
            // EOCD
            long eocd = s.Position;
            ZipReader.W32(s, 0x06054B50);
            ZipReader.W16(s, 0);
            ZipReader.W16(s, 0);
            // One entry on this disk and one in total.
            ZipReader.W16(s, 1);
            ZipReader.W16(s, 1);
            // Central directory size is the distance from its start to the EOCD start.
            ZipReader.W32(s, eocd - cd);
            ZipReader.W32(s, cd);
            ZipReader.W16(s, 0);
        }
    }
}

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        if (args != null && args.Length > 0 && args[0] == "--selftest") {
            // An optional second argument chooses the test root; otherwise Run falls back to the
            // temp folder.
            Environment.Exit(ZipSelfTest.Run(args.Length >= 2 ? args[1] : null));
        }
        // Usage is --pack followed by the zip path and at least one source path; exit 2 means
        // nothing could be collected, 3 means Create failed.
        if (args != null && args.Length >= 3 && args[0] == "--pack") {
            string err;
            List<string> lst = new List<string>();
            for (int i = 2; i < args.Length; i++) lst.Add(args[i]);
            List<ZipWriteItem> items = ZipOps.Collect(lst, out err);
            if (items.Count == 0) { Environment.Exit(2); return; }
            bool okp = ZipOps.Create(args[1], items, CompressionLevel.Optimal, out err, null);
            Environment.Exit(okp ? 0 : 3);
            return;
        }
        if (args != null && args.Length >= 3 && args[0] == "--extract") {
            string err;
            int skip;
            int extracted = ZipReader.ExtractAll(args[1], args[2], false, out err, out skip, null);
            // Exits 4 only when nothing was extracted and an error message was set; an archive
            // with no files and no error still exits 0.
            Environment.Exit(extracted > 0 || err.Length == 0 ? 0 : 4);
            return;
        }
        // Any other argument pattern, including none, opens the window.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ZipForm());
    }
}

}
