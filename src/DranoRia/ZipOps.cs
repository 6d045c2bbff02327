using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DranoRia {

/// <summary>要打包的一项：文件，或以 / 结尾的文件夹。</summary>
public class ZipWriteItem {
    public string Name { get; set; }
    public bool IsDir { get; set; }
    public long Size { get; set; }
    public string Source { get; set; }
    public DateTime Time { get; set; }
}

public static class ZipOps {
    /// <summary>
    /// 把文件和文件夹展开成条目：文件用文件名，文件夹是 "名字/" 加上里面的一切。找不到的路径记进 err，
    /// 其余照收。
    /// </summary>
    public static List<ZipWriteItem> Collect(List<string> paths, out string err) {
        List<ZipWriteItem> items = new List<ZipWriteItem>();
        StringBuilder eb = new StringBuilder();
        HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string p in paths) {
            try {
                string full = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                bool isDir = Directory.Exists(full);
                if (!isDir && !File.Exists(full)) { eb.Append("找不到：" + p + "\r\n"); continue; }
                string name = UniqueName(Path.GetFileName(full) + (isDir ? "/" : ""), have);
                have.Add(name);
                items.Add(MakeItem(full, name, isDir));
                if (isDir) AddTree(full, name, items);
            } catch (Exception e) {
                eb.Append("读不了：" + p + "（" + e.Message + "）\r\n");
            }
        }
        err = eb.ToString().TrimEnd();
        return items;
    }

    private static void AddTree(string dir, string prefix, List<ZipWriteItem> items) {
        string[] dirs = Directory.GetDirectories(dir);
        Array.Sort(dirs, StringComparer.Ordinal);
        foreach (string d in dirs) {
            string name = prefix + Path.GetFileName(d) + "/";
            items.Add(MakeItem(d, name, true));
            AddTree(d, name, items);
        }
        string[] files = Directory.GetFiles(dir);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string f in files) items.Add(MakeItem(f, prefix + Path.GetFileName(f), false));
    }

    private static ZipWriteItem MakeItem(string path, string name, bool isDir) {
        ZipWriteItem it = new ZipWriteItem();
        it.Name = name;
        it.IsDir = isDir;
        it.Source = path;
        it.Size = isDir ? 0 : new FileInfo(path).Length;
        it.Time = isDir ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path);
        return it;
    }

    /// <summary>
    /// Names are compared case-insensitively. A clash gets a numbered suffix: "a.txt" becomes
    /// "a (2).txt", and folder "photos/" becomes "photos (2)/". If every suffix from 2 to 998 is
    /// taken, the original name is kept.
    /// </summary>
    public static string UniqueName(string name, HashSet<string> have) {
        if (!have.Contains(name)) return name;
        bool isDir = name.EndsWith("/");
        string raw = isDir ? name.Substring(0, name.Length - 1) : name;
        string ext = isDir ? "" : Path.GetExtension(raw);
        string baseName = isDir ? raw : Path.GetFileNameWithoutExtension(raw);
        for (int i = 2; i < 1000; i++) {
            string cand = baseName + " (" + i + ")" + ext + (isDir ? "/" : "");
            if (!have.Contains(cand)) return cand;
        }
        return name;
    }

    /// <summary>
    /// 写出 zip：UTF-8 文件名（标志位 bit11），NoCompression 用 store，其余用 deflate。progress 每条调一次，
    /// 写目录前再以 done == total 调一次。
    /// </summary>
    public static bool Create(string zipPath, List<ZipWriteItem> items, CompressionLevel level, out string err,
                              Action<int, int, string> progress) {
        err = "";
        if (items.Count == 0) { err = "没有要压缩的内容。"; return false; }
        ushort method = (ushort)(level == CompressionLevel.NoCompression ? 0 : 8);
        try {
            using (FileStream s = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite)) {
                MemoryStream cd = new MemoryStream();
                for (int i = 0; i < items.Count; i++) {
                    ZipWriteItem it = items[i];
                    if (progress != null) progress(i, items.Count, it.Name);
                    WriteEntry(s, cd, it, it.IsDir || it.Size == 0 ? (ushort)0 : method, level);
                }
                if (progress != null) progress(items.Count, items.Count, "");
                long cdStart = s.Position;
                cd.WriteTo(s);
                ZipReader.W32(s, 0x06054B50);
                ZipReader.W16(s, 0);
                ZipReader.W16(s, 0);
                ZipReader.W16(s, items.Count);
                ZipReader.W16(s, items.Count);
                ZipReader.W32(s, cd.Length);
                ZipReader.W32(s, cdStart);
                ZipReader.W16(s, 0);
            }
            return true;
        } catch (Exception e) {
            err = "压缩出错：" + e.Message;
            try { File.Delete(zipPath); } catch { }
            return false;
        }
    }

    /// <summary>写本地头和数据，再回填 CRC 与大小；中央目录头写进 cd。</summary>
    private static void WriteEntry(FileStream s, Stream cd, ZipWriteItem it, ushort method, CompressionLevel level) {
        byte[] name = Encoding.UTF8.GetBytes(it.Name);
        ushort time, date;
        ToDos(it.Time, out time, out date);
        long start = s.Position;
        ZipReader.W32(s, 0x04034B50);
        ZipReader.W16(s, 20);
        ZipReader.W16(s, 0x0800);
        ZipReader.W16(s, method);
        ZipReader.W16(s, time);
        ZipReader.W16(s, date);
        ZipReader.W32(s, 0);                 // CRC 和两个大小在数据写完后回填
        ZipReader.W32(s, 0);
        ZipReader.W32(s, 0);
        ZipReader.W16(s, name.Length);
        ZipReader.W16(s, 0);
        s.Write(name, 0, name.Length);

        uint crc = 0;
        long size = 0;
        long dataStart = s.Position;
        if (!it.IsDir) {
            using (FileStream src = new FileStream(it.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                if (method == 8) {
                    using (DeflateStream z = new DeflateStream(s, level, true)) crc = ZipCrc.Copy(src, z, out size);
                } else {
                    crc = ZipCrc.Copy(src, s, out size);
                }
            }
        }
        long packed = s.Position - dataStart;
        long end = s.Position;
        s.Position = start + 14;
        ZipReader.W32(s, crc);
        ZipReader.W32(s, packed);
        ZipReader.W32(s, size);
        s.Position = end;

        ZipReader.W32(cd, 0x02014B50);
        ZipReader.W16(cd, 0x0A14);           // 由 Windows NTFS 写出，2.0；解压方据此不把 UTF-8 名当 OEM 码页
        ZipReader.W16(cd, 20);
        ZipReader.W16(cd, 0x0800);
        ZipReader.W16(cd, method);
        ZipReader.W16(cd, time);
        ZipReader.W16(cd, date);
        ZipReader.W32(cd, crc);
        ZipReader.W32(cd, packed);
        ZipReader.W32(cd, size);
        ZipReader.W16(cd, name.Length);
        ZipReader.W16(cd, 0);
        ZipReader.W16(cd, 0);
        ZipReader.W16(cd, 0);
        ZipReader.W16(cd, 0);
        ZipReader.W32(cd, it.IsDir ? 0x10 : 0x20);   // 外部属性：目录 / 普通文件
        ZipReader.W32(cd, start);
        cd.Write(name, 0, name.Length);
    }

    /// <summary>DOS 日期时间：秒按两秒一档，1980 年以前记作 1980-01-01。</summary>
    private static void ToDos(DateTime t, out ushort time, out ushort date) {
        if (t.Year < 1980) t = new DateTime(1980, 1, 1);
        time = (ushort)((t.Hour << 11) | (t.Minute << 5) | (t.Second / 2));
        date = (ushort)(((t.Year - 1980) << 9) | (t.Month << 5) | t.Day);
    }

    /// <summary>
    /// 把条目名接到 root 下。拒绝盘符和跳出 root 的 ../；开头的 / 当作相对 root。
    /// </summary>
    public static bool SafeJoin(string root, string name, out string full) {
        full = "";
        string rel = name.Replace('\\', '/');
        if (rel.Length >= 2 && rel[1] == ':') return false;
        rel = rel.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        try {
            string baseDir = Path.GetFullPath(root);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
            string got = Path.GetFullPath(Path.Combine(baseDir, rel));
            if (!got.StartsWith(baseDir, StringComparison.Ordinal) && got + Path.DirectorySeparatorChar != baseDir)
                return false;
            full = got;
            return true;
        } catch {
            return false;
        }
    }

    public static string SizeText(long n) {
        if (n < 1024) return n + " B";
        string[] units = { "KB", "MB", "GB" };
        double v = n;
        int u = -1;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return v.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[u];
    }

    /// <summary>
    /// 默认的压缩包路径：放在第一项旁边；只加了一个文件或文件夹时以它命名，否则叫 打包_时间.zip。
    /// </summary>
    public static string DefaultZipName(List<ZipWriteItem> items) {
        string dir = Path.GetDirectoryName(items[0].Source);
        int tops = 0;
        foreach (ZipWriteItem it in items)
            if (it.Name.TrimEnd('/').IndexOf('/') < 0) tops++;
        string first = items[0].Name.TrimEnd('/');
        string name = tops != 1 ? "打包_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
            : items[0].IsDir ? first : Path.GetFileNameWithoutExtension(first);
        return Path.Combine(dir, name + ".zip");
    }
}

}
