using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DranoRia.Tests {

public class ZipFormTests {
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private static T Get<T>(ZipForm f, string field) { return (T)typeof(ZipForm).GetField(field, Private).GetValue(f); }

    private static void Call(ZipForm f, string method, params object[] args) {
        typeof(ZipForm).GetMethod(method, Private).Invoke(f, args);
    }

    private static string[] Column(ListView list, int col) {
        return list.Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text).ToArray();
    }

    /// <summary>Runs act while a timer closes each message box it opens, and returns their captions.</summary>
    private static List<string> AnswerBoxes(Action act) {
        List<string> captions = new List<string>();
        using (Timer t = new Timer()) {
            t.Interval = 100;
            t.Tick += delegate {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    if (box.GetType().Name.Contains("MessageBox")) { captions.Add(box.Text); box.Close(); }
            };
            t.Start();
            act();
        }
        return captions;
    }

    /// <summary>
    /// Writes by hand a zip of stored "hello" entries, each with its own flags and method: a folder, a plain file,
    /// an encrypted one, one of method 12 and one that climbs out with ../.
    /// </summary>
    private static void MixedZip(string path) {
        string[] names = { "dir/", "dir/ok.txt", "secret.txt", "odd.bin", "../evil.txt" };
        int[] flags = { 0, 0, 1, 0, 0 }, methods = { 0, 0, 0, 12, 0 };
        using (FileStream s = File.Create(path)) {
            MemoryStream cd = new MemoryStream();
            for (int i = 0; i < names.Length; i++) {
                byte[] n = Encoding.UTF8.GetBytes(names[i]);
                byte[] d = names[i].EndsWith("/") ? new byte[0] : Encoding.ASCII.GetBytes("hello");
                long at = s.Position;
                foreach (Stream o in new Stream[] { s, cd }) {
                    bool central = o == cd;
                    ZipReader.W32(o, central ? 0x02014B50 : 0x04034B50);
                    if (central) ZipReader.W16(o, 20);
                    ZipReader.W16(o, 20);
                    ZipReader.W16(o, flags[i] | 0x0800);
                    ZipReader.W16(o, methods[i]);
                    ZipReader.W32(o, 0);
                    ZipReader.W32(o, ZipCrc.Update(0, d, 0, d.Length));
                    ZipReader.W32(o, d.Length);
                    ZipReader.W32(o, d.Length);
                    ZipReader.W16(o, n.Length);
                    ZipReader.W16(o, 0);
                    if (central) { ZipReader.W32(o, 0); ZipReader.W16(o, 0); ZipReader.W32(o, 0); ZipReader.W32(o, at); }
                    o.Write(n, 0, n.Length);
                    if (!central) o.Write(d, 0, d.Length);
                }
            }
            long cdAt = s.Position;
            cd.WriteTo(s);
            ZipReader.W32(s, 0x06054B50);
            ZipReader.W32(s, 0);
            ZipReader.W16(s, names.Length);
            ZipReader.W16(s, names.Length);
            ZipReader.W32(s, cd.Length);
            ZipReader.W32(s, cdAt);
            ZipReader.W16(s, 0);
        }
    }

    [Fact]
    public void PackTabListsAddedPathsAndZipsAtTheChosenLevel() {
        string dir = CommandLineTests.NewDir();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "1");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "a.txt"), "22");
        Directory.CreateDirectory(Path.Combine(dir, "d"));
        File.WriteAllText(Path.Combine(dir, "d", "x.txt"), "333");
        using (ZipForm f = new ZipForm()) {
            Call(f, "AddPaths", new object[] { new[] { Path.Combine(dir, "a.txt") } });
            Assert.Equal(Path.Combine(dir, "a.zip"), Get<TextBox>(f, "_outPath").Text);
            string[] more = { Path.Combine(dir, "sub", "a.txt"), Path.Combine(dir, "none"), Path.Combine(dir, "d") };
            Assert.Equal(new[] { "提示" }, AnswerBoxes(() => Call(f, "AddPaths", new object[] { more })));
            ListView list = Get<ListView>(f, "_packList");
            Assert.Equal(new[] { "a.txt", "a (2).txt", "d/", "d/x.txt" }, Column(list, 0));
            Assert.Equal(new[] { "文件", "文件", "文件夹", "文件" }, Column(list, 1));
            Assert.Equal("共 3 个文件，6 B", Get<Label>(f, "_packStatus").Text);

            Get<ComboBox>(f, "_level").SelectedIndex = 2;
            Assert.Equal(new[] { "完成" }, AnswerBoxes(() => Call(f, "DoZip")));
            string err;
            List<ZipItem> got = ZipReader.Read(Path.Combine(dir, "a.zip"), out err);
            Assert.Equal(new[] { "a.txt", "a (2).txt", "d/", "d/x.txt" }, got.Select(i => i.Name).ToArray());
            Assert.All(got, i => Assert.Equal(0, i.Method));
        }
    }

    [Fact]
    public void ViewingAZipListsItsEntriesWithTheirKinds() {
        string dir = CommandLineTests.NewDir(), zip = Path.Combine(dir, "mixed.zip");
        MixedZip(zip);
        using (ZipForm f = new ZipForm()) {
            Call(f, "LoadZip", zip);
            ListView list = Get<ListView>(f, "_entryList");
            Assert.Equal(new[] { "dir/", "dir/ok.txt", "secret.txt", "odd.bin", "../evil.txt" }, Column(list, 0));
            Assert.Equal(new[] { "-", "5 B", "5 B", "5 B", "5 B" }, Column(list, 1));
            Assert.Equal(new[] { "文件夹", "文件", "带密码", "压缩方式 12", "文件" }, Column(list, 3));
            Assert.Equal("包内有 4 个文件、1 个文件夹，原始大小 20 B", Get<Label>(f, "_unStatus").Text);
            Assert.Equal(Path.Combine(dir, "mixed"), Get<TextBox>(f, "_destPath").Text);
            File.Copy(zip, Path.Combine(dir, "other.zip"));
            Call(f, "LoadZip", Path.Combine(dir, "other.zip"));
            Assert.Equal(Path.Combine(dir, "other"), Get<TextBox>(f, "_destPath").Text);
        }
    }

    [Fact]
    public void ExtractWritesFilesAndSkipsExistingOnesWhenAsked() {
        string dir = CommandLineTests.NewDir(), zip = Path.Combine(dir, "in.zip"), dest = Path.Combine(dir, "out");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "original");
        string err;
        Assert.True(ZipOps.Create(zip, ZipOps.Collect(new List<string> { Path.Combine(dir, "a.txt") }, out err),
                                  System.IO.Compression.CompressionLevel.Optimal, out err, null));
        using (ZipForm f = new ZipForm()) {
            Call(f, "LoadZip", zip);
            Get<TextBox>(f, "_destPath").Text = dest;
            Get<CheckBox>(f, "_skipExisting").Checked = false;
            Assert.Equal(new[] { "完成" }, AnswerBoxes(() => Call(f, "DoUnzip")));
            Assert.Equal("original", File.ReadAllText(Path.Combine(dest, "a.txt")));

            File.WriteAllText(Path.Combine(dest, "a.txt"), "edited");
            Get<CheckBox>(f, "_skipExisting").Checked = true;
            AnswerBoxes(() => Call(f, "DoUnzip"));
            Assert.Equal("edited", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("完成：解出 0 个文件，跳过 1 项", Get<Label>(f, "_unStatus").Text);
        }
    }

    [Fact]
    public void DroppingOneZipOpensItAndOtherPathsGoToThePackList() {
        string dir = CommandLineTests.NewDir(), zip = Path.Combine(dir, "mixed.zip");
        MixedZip(zip);
        File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
        using (ZipForm f = new ZipForm()) {
            MethodInfo enter = typeof(Control).GetMethod("OnDragEnter", Private);
            MethodInfo drop = typeof(Control).GetMethod("OnDragDrop", Private);
            Func<string[], DragEventArgs> args = paths => new DragEventArgs(new DataObject(DataFormats.FileDrop, paths),
                0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);

            DragEventArgs e = args(new[] { zip });
            enter.Invoke(f, new object[] { e });
            Assert.Equal(DragDropEffects.Copy, e.Effect);
            drop.Invoke(f, new object[] { e });
            Assert.Equal(1, Get<TabControl>(f, "_tabs").SelectedIndex);
            Assert.Equal(5, Get<ListView>(f, "_entryList").Items.Count);

            drop.Invoke(f, new object[] { args(new[] { zip, Path.Combine(dir, "b.txt") }) });
            Assert.Equal(0, Get<TabControl>(f, "_tabs").SelectedIndex);
            Assert.Equal(new[] { "mixed.zip", "b.txt" }, Column(Get<ListView>(f, "_packList"), 0));
        }
    }

    [Fact]
    public void ExtractLeavesOutEncryptedUnsupportedAndEscapingEntries() {
        string dir = CommandLineTests.NewDir(), zip = Path.Combine(dir, "mixed.zip"), dest = Path.Combine(dir, "out");
        MixedZip(zip);
        string err;
        int skipped;
        Assert.Equal(1, ZipReader.ExtractAll(zip, dest, false, out err, out skipped, null));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(dest, "dir", "ok.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        string[] lines = err.Split(new[] { "\r\n" }, StringSplitOptions.None);
        Assert.Equal(3, lines.Length);
        Assert.Contains(lines, l => l.Contains("secret.txt"));
        Assert.Contains(lines, l => l.Contains("odd.bin"));
        Assert.Contains(lines, l => l.Contains("../evil.txt"));
    }
}

}
