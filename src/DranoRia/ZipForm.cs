using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace DranoRia
{
    public class ZipForm : Form
    {
        private TabControl _tabs;
        private ListView _packList;
        private Button _addFiles, _addDir, _remove, _clear, _doZip, _pickOut;
        private TextBox _outPath;
        private ComboBox _level;
        private ProgressBar _packBar;
        private Label _packStatus;
        private List<ZipWriteItem> _items = new List<ZipWriteItem>();

        private TextBox _zipPath, _destPath;
        private Button _pickZip, _reload, _pickDest, _doUnzip;
        private ListView _entryList;
        private CheckBox _skipExisting;
        private ProgressBar _unBar;
        private Label _unStatus;
        private List<ZipItem> _entries = new List<ZipItem>();
        private string _autoDest = "", _autoZip = "";

        public ZipForm()
        {
            Text = "压缩解压 - 绿色工具箱";
            ClientSize = new Size(788, 588);
            MinimumSize = new Size(804, 626);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.White;
            AllowDrop = true;

            Label heading = new Label();
            heading.Text = "压缩解压";
            heading.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            heading.SetBounds(16, 12, 300, 30);
            Controls.Add(heading);

            Label sub = new Label();
            sub.Text = "zip 打包与解压，中文文件名不乱码；rar / 7z 请用对应软件。";
            sub.ForeColor = Color.FromArgb(110, 110, 110);
            sub.SetBounds(16, 44, 700, 20);
            Controls.Add(sub);

            _tabs = new TabControl();
            _tabs.SetBounds(16, 72, 756, 500);
            _tabs.Font = new Font("Microsoft YaHei UI", 9.5f);

            TabPage packPage = new TabPage("压缩");
            packPage.BackColor = Color.White;
            BuildPackPage(packPage);

            TabPage unPage = new TabPage("解压");
            unPage.BackColor = Color.White;
            BuildUnpackPage(unPage);

            _tabs.TabPages.Add(packPage);
            _tabs.TabPages.Add(unPage);
            Controls.Add(_tabs);

            // 拖进窗口：zip 就切到解压页并载入；其他文件切到压缩页并加入
            DragEnter += delegate(object s, DragEventArgs e)
            {
                // Without setting Effect, Windows refuses the drop and the DragDrop handler never
                // fires.
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            DragDrop += delegate(object s, DragEventArgs e)
            {
                string[] arr = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (arr == null || arr.Length == 0) return;
                string first = arr[0];
                // Only a single dropped .zip goes to the unpack page. Several files, even if they
                // are all zips, are added to the pack list instead.
                if (arr.Length == 1 && File.Exists(first)
                    && string.Equals(Path.GetExtension(first), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // Index 1 is the unpack tab only because the pages are added pack-first
                    // further up. Reordering the TabPages.Add calls breaks this jump and the one
                    // below it.
                    _tabs.SelectedIndex = 1;
                    LoadZip(first);
                }
                else
                {
                    _tabs.SelectedIndex = 0;
                    AddPaths(arr);
                }
            };
        }

        // ---------------- 压缩页 ----------------

        private void BuildPackPage(TabPage p)
        {
            Label intro = new Label();
            intro.Text = "把要打包的文件或文件夹加进来（也可以直接拖进窗口）。";
            intro.ForeColor = Color.FromArgb(110, 110, 110);
            intro.SetBounds(14, 10, 620, 20);
            p.Controls.Add(intro);

            _packList = new ListView();
            _packList.View = View.Details;
            _packList.FullRowSelect = true;
            _packList.GridLines = false;
            _packList.SetBounds(14, 36, 714, 254);
            _packList.Columns.Add("名称", 440);
            _packList.Columns.Add("类型", 80);
            _packList.Columns.Add("大小", 100);
            // The list accepts drops too, but always adds them for packing, even a single zip.
            _packList.AllowDrop = true;
            _packList.DragEnter += delegate(object s, DragEventArgs e)
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            _packList.DragDrop += delegate(object s, DragEventArgs e)
            {
                string[] arr = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (arr != null) AddPaths(arr);
            };
            p.Controls.Add(_packList);

            _addFiles = new Button();
            _addFiles.Text = "添加文件…";
            _addFiles.SetBounds(14, 300, 100, 30);
            _addFiles.Click += delegate { AddFilesDialog(); };
            p.Controls.Add(_addFiles);

            _addDir = new Button();
            _addDir.Text = "添加文件夹…";
            _addDir.SetBounds(120, 300, 110, 30);
            _addDir.Click += delegate { AddDirDialog(); };
            p.Controls.Add(_addDir);

            _remove = new Button();
            _remove.Text = "移除选中";
            _remove.SetBounds(236, 300, 96, 30);
            _remove.Click += delegate { RemoveSelected(); };
            p.Controls.Add(_remove);

            _clear = new Button();
            _clear.Text = "清空";
            _clear.SetBounds(338, 300, 70, 30);
            _clear.Click += delegate { _items.Clear(); RefreshPackList(); };
            p.Controls.Add(_clear);

            Label outLabel = new Label();
            outLabel.Text = "压缩到";
            outLabel.SetBounds(14, 346, 60, 22);
            p.Controls.Add(outLabel);

            _outPath = new TextBox();
            _outPath.SetBounds(78, 343, 566, 26);
            p.Controls.Add(_outPath);

            _pickOut = new Button();
            _pickOut.Text = "浏览…";
            _pickOut.SetBounds(652, 342, 76, 28);
            _pickOut.Click += delegate { PickOut(); };
            p.Controls.Add(_pickOut);

            Label lvLabel = new Label();
            lvLabel.Text = "压缩级别";
            lvLabel.SetBounds(14, 384, 60, 22);
            p.Controls.Add(lvLabel);

            _level = new ComboBox();
            // DropDownList keeps SelectedIndex at 0, 1 or 2, matching the three levels below.
            _level.DropDownStyle = ComboBoxStyle.DropDownList;
            _level.SetBounds(78, 381, 180, 26);
            _level.Items.Add("标准（推荐）");
            _level.Items.Add("最快（压得少，速度优先）");
            _level.Items.Add("不压缩（只打包，最快）");
            _level.SelectedIndex = 0;
            p.Controls.Add(_level);

            Label tip = new Label();
            tip.Text = "提示：视频、图片、已压缩的包再压基本不会再小，选「不压缩」更快。";
            tip.ForeColor = Color.FromArgb(140, 140, 140);
            tip.SetBounds(272, 384, 456, 22);
            p.Controls.Add(tip);

            _packBar = new ProgressBar();
            _packBar.SetBounds(14, 420, 714, 16);
            _packBar.Minimum = 0;
            _packBar.Maximum = 100;
            p.Controls.Add(_packBar);

            _packStatus = new Label();
            _packStatus.SetBounds(14, 442, 520, 24);
            _packStatus.Text = "待机";
            _packStatus.ForeColor = Color.FromArgb(110, 110, 110);
            p.Controls.Add(_packStatus);

            _doZip = new Button();
            _doZip.Text = "开始压缩";
            _doZip.SetBounds(574, 434, 154, 40);
            _doZip.BackColor = Color.FromArgb(37, 148, 92);
            _doZip.ForeColor = Color.White;
            _doZip.FlatStyle = FlatStyle.Flat;
            _doZip.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            _doZip.Click += delegate { DoZip(); };
            p.Controls.Add(_doZip);
        }

        // ---------------- 解压页 ----------------

        private void BuildUnpackPage(TabPage p)
        {
            Label fileLabel = new Label();
            fileLabel.Text = "压缩包";
            fileLabel.SetBounds(14, 14, 60, 22);
            p.Controls.Add(fileLabel);

            _zipPath = new TextBox();
            _zipPath.SetBounds(78, 11, 490, 26);
            p.Controls.Add(_zipPath);

            _pickZip = new Button();
            _pickZip.Text = "选择…";
            _pickZip.SetBounds(576, 10, 70, 28);
            _pickZip.Click += delegate { PickZip(); };
            p.Controls.Add(_pickZip);

            _reload = new Button();
            _reload.Text = "查看内容";
            _reload.SetBounds(652, 10, 76, 28);
            _reload.Click += delegate { LoadZip(_zipPath.Text.Trim()); };
            p.Controls.Add(_reload);

            _entryList = new ListView();
            _entryList.View = View.Details;
            _entryList.FullRowSelect = true;
            _entryList.GridLines = false;
            _entryList.SetBounds(14, 46, 714, 244);
            _entryList.Columns.Add("名称", 400);
            _entryList.Columns.Add("原大小", 100);
            _entryList.Columns.Add("压缩后", 100);
            _entryList.Columns.Add("类型", 90);
            p.Controls.Add(_entryList);

            Label destLabel = new Label();
            destLabel.Text = "解压到";
            destLabel.SetBounds(14, 304, 60, 22);
            p.Controls.Add(destLabel);

            _destPath = new TextBox();
            _destPath.SetBounds(78, 301, 566, 26);
            p.Controls.Add(_destPath);

            _pickDest = new Button();
            _pickDest.Text = "浏览…";
            _pickDest.SetBounds(652, 300, 76, 28);
            _pickDest.Click += delegate { PickDest(); };
            p.Controls.Add(_pickDest);

            _skipExisting = new CheckBox();
            _skipExisting.Text = "跳过已存在的文件（不覆盖）";
            // Checked by default, so existing files are left untouched unless the user clears it.
            _skipExisting.Checked = true;
            _skipExisting.SetBounds(78, 334, 260, 22);
            p.Controls.Add(_skipExisting);

            _unBar = new ProgressBar();
            _unBar.SetBounds(14, 366, 714, 16);
            _unBar.Minimum = 0;
            _unBar.Maximum = 100;
            p.Controls.Add(_unBar);

            _unStatus = new Label();
            _unStatus.SetBounds(14, 388, 520, 24);
            _unStatus.Text = "待机";
            _unStatus.ForeColor = Color.FromArgb(110, 110, 110);
            p.Controls.Add(_unStatus);

            _doUnzip = new Button();
            _doUnzip.Text = "开始解压";
            _doUnzip.SetBounds(574, 380, 154, 40);
            _doUnzip.BackColor = Color.FromArgb(37, 148, 92);
            _doUnzip.ForeColor = Color.White;
            _doUnzip.FlatStyle = FlatStyle.Flat;
            _doUnzip.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            _doUnzip.Click += delegate { DoUnzip(); };
            p.Controls.Add(_doUnzip);
        }

        // ---------------- 压缩页逻辑 ----------------

        private void AddFilesDialog()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择要压缩的文件（可多选）";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AddPaths(dlg.FileNames);
            }
        }

        private void AddDirDialog()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择要压缩的文件夹（连里面的内容一起打包）";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AddPaths(new string[] { dlg.SelectedPath });
            }
        }

        private void AddPaths(string[] paths)
        {
            string err;
            List<ZipWriteItem> got = ZipOps.Collect(new List<string>(paths), out err);
            // The message can appear even when some paths were collected. The usable ones are
            // still added after it.
            if (err.Length > 0) MessageBox.Show(err, "提示");
            if (got.Count == 0) return;

            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set is seeded with names already in the list, so only the incoming items get
            // renamed. Entries the user already has keep their names.
            foreach (ZipWriteItem one in _items) have.Add(one.Name);

            foreach (ZipWriteItem one in got)
            {
                // A clash gets a numbered suffix, as ZipOps.UniqueName describes.
                string name = ZipOps.UniqueName(one.Name, have);
                one.Name = name;
                // The chosen name is recorded right away, so later items in the same batch also
                // avoid it.
                have.Add(name);
                _items.Add(one);
            }

            RefreshPackList();
            // A default archive name is filled in only while the box is empty. It never replaces a
            // path the user typed or picked.
            if (_outPath.Text.Trim().Length == 0)
                _outPath.Text = ZipOps.DefaultZipName(_items);
        }

        private void RemoveSelected()
        {
            if (_packList.SelectedItems.Count == 0) return;
            List<ZipWriteItem> drop = new List<ZipWriteItem>();
            foreach (ListViewItem it in _packList.SelectedItems)
            {
                // Rows map back to list entries through Tag, so removal goes by object reference,
                // not by displayed name.
                ZipWriteItem one = it.Tag as ZipWriteItem;
                if (one != null) drop.Add(one);
            }
            foreach (ZipWriteItem one in drop) _items.Remove(one);
            RefreshPackList();
        }

        private void RefreshPackList()
        {
            _packList.BeginUpdate();
            _packList.Items.Clear();
            long total = 0;
            foreach (ZipWriteItem one in _items)
            {
                ListViewItem it = new ListViewItem(one.Name);
                it.SubItems.Add(one.IsDir ? "文件夹" : "文件");
                it.SubItems.Add(one.IsDir ? "-" : ZipOps.SizeText(one.Size));
                it.Tag = one;
                _packList.Items.Add(it);
                // Folders are left out of both the total size and the file count.
                if (!one.IsDir) total += one.Size;
            }
            _packList.EndUpdate();

            int files = 0;
            foreach (ZipWriteItem one in _items) if (!one.IsDir) files++;
            _packStatus.Text = _items.Count == 0 ? "待机"
                : "共 " + files + " 个文件，" + ZipOps.SizeText(total);
        }

        private void PickOut()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "压缩包保存到";
                dlg.Filter = "zip 压缩包|*.zip";
                dlg.FileName = "打包_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                // The file name from the box replaces the timestamped default. Only the name is
                // passed; its folder is not.
                if (_outPath.Text.Trim().Length > 0)
                    dlg.FileName = Path.GetFileName(_outPath.Text.Trim());
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _outPath.Text = dlg.FileName;
            }
        }

        private void DoZip()
        {
            if (_items.Count == 0)
            {
                MessageBox.Show("先添加要压缩的文件或文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string outPath = _outPath.Text.Trim();
            if (outPath.Length == 0) outPath = ZipOps.DefaultZipName(_items);
            // A missing extension is appended, so "backup" becomes "backup.zip". The existence
            // check below then tests the final name.
            if (!outPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) outPath += ".zip";
            _outPath.Text = outPath;

            if (File.Exists(outPath))
            {
                // The default button is No, so pressing Enter does not overwrite the file.
                DialogResult ask = MessageBox.Show(
                    "已经有一个同名文件：\r\n" + outPath + "\r\n\r\n覆盖它吗？",
                    "确认覆盖", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (ask != DialogResult.Yes) return;
            }

            // The index mapping must follow the item order above: 0 is Optimal, 1 is Fastest, 2 is
            // NoCompression.
            CompressionLevel lv = CompressionLevel.Optimal;
            if (_level.SelectedIndex == 1) lv = CompressionLevel.Fastest;
            if (_level.SelectedIndex == 2) lv = CompressionLevel.NoCompression;

            // The work runs on the UI thread and DoEvents lets clicks through. Disabling the
            // button stops a second run from starting in the middle of this one.
            _doZip.Enabled = false;
            Cursor = Cursors.WaitCursor;
            _packBar.Value = 0;

            string error;
            DateTime t0 = DateTime.Now;
            bool okZip = ZipOps.Create(outPath, _items, lv, out error, delegate(int done, int total, string name)
            {
                // A total of 0 counts as finished. Otherwise, for example, done 3 of total 8 gives
                // 37. The clamp keeps Value inside the bar's 0–100 range, where an out-of-range
                // value would throw.
                int pct = total == 0 ? 100 : (int)(done * 100.0 / total);
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                _packBar.Value = pct;
                // Once every entry is counted, the status switches to the final directory-writing
                // step.
                _packStatus.Text = done >= total ? "正在写入目录…" : "正在压缩 " + name;
                // Pumps messages so the bar and label repaint during the synchronous work.
                Application.DoEvents();
            });
            Cursor = Cursors.Default;
            _doZip.Enabled = true;

            if (!okZip)
            {
                _packStatus.Text = "压缩失败";
                MessageBox.Show(error, "没成功", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            long size = 0;
            // If the size cannot be read, it stays 0 and the success message is still shown.
            try { size = new FileInfo(outPath).Length; } catch { }
            double secs = (DateTime.Now - t0).TotalSeconds;

            _packBar.Value = 100;
            _packStatus.Text = "完成：" + ZipOps.SizeText(size) + "，用时 " + secs.ToString("0.0") + " 秒";

            DialogResult open = MessageBox.Show(
                "压缩完成：\r\n" + outPath + "\r\n\r\n体积 " + ZipOps.SizeText(size) + "，用时 " + secs.ToString("0.0") + " 秒。\r\n\r\n要打开所在文件夹看看吗？",
                "完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (open == DialogResult.Yes) ShowInExplorer(outPath);
        }

        // ---------------- 解压页逻辑 ----------------

        private void PickZip()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择 zip 压缩包";
                dlg.Filter = "zip 压缩包|*.zip|所有文件|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                LoadZip(dlg.FileName);
            }
        }

        private void PickDest()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "解压到哪个文件夹";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _destPath.Text = dlg.SelectedPath;
            }
        }

        private void LoadZip(string path)
        {
            // An empty path returns silently. The reload button trims the text before calling
            // this, so a blank box does nothing.
            if (path.Length == 0) return;
            if (!File.Exists(path))
            {
                MessageBox.Show("找不到这个文件：\r\n" + path, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The path box is updated before reading, so it shows the chosen file even if the read
            // fails.
            _zipPath.Text = path;

            Cursor = Cursors.WaitCursor;
            string err;
            List<ZipItem> items = ZipReader.Read(path, out err);
            Cursor = Cursors.Default;

            if (err.Length > 0)
            {
                MessageBox.Show(err, "读不了这个包", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _entries = items;
            _entryList.BeginUpdate();
            _entryList.Items.Clear();
            long total = 0;
            int dirs = 0;
            foreach (ZipItem one in items)
            {
                ListViewItem it = new ListViewItem(one.Name);
                it.SubItems.Add(one.IsDir ? "-" : ZipOps.SizeText(one.Size));
                it.SubItems.Add(one.IsDir ? "-" : ZipOps.SizeText(one.Packed));
                // Label priority: folder, then password, then an unsupported method showing its
                // number.
                string kind = "文件";
                if (one.IsDir) { kind = "文件夹"; dirs++; }
                else if (one.Encrypted) kind = "带密码";
                else if (!one.Supported) kind = "压缩方式 " + one.Method;
                it.SubItems.Add(kind);
                it.Tag = one;
                _entryList.Items.Add(it);
                if (!one.IsDir) total += one.Size;
            }
            _entryList.EndUpdate();

            // A folder picked or typed by the user stays; one filled in for another zip follows
            // this one.
            if (_destPath.Text.Trim().Length == 0 || (_destPath.Text == _autoDest && path != _autoZip))
            {
                _destPath.Text = _autoDest = DefaultDest(path);
                _autoZip = path;
            }

            // The file count is all entries minus folder entries.
            _unStatus.Text = "包内有 " + (items.Count - dirs) + " 个文件" + (dirs > 0 ? "、" + dirs + " 个文件夹" : "") + "，原始大小 " + ZipOps.SizeText(total);
        }

        /// <summary>
        /// Picks a folder next to the zip, named after it. For C:\dl\a.zip it tries C:\dl\a, then
        /// a_2, a_3 and so on while the candidate exists and is not empty. An existing empty folder
        /// is reused.
        /// </summary>
        private static string DefaultDest(string zipPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(zipPath));
                string baseName = Path.GetFileNameWithoutExtension(zipPath);
                string cand = Path.Combine(dir, baseName);
                int i = 2;
                string origin = cand;
                while (Directory.Exists(cand) && Directory.GetFileSystemEntries(cand).Length > 0)
                {
                    cand = origin + "_" + i; i++;
                    // The loop stops after the _999 candidate. Whatever that candidate is, it gets
                    // returned.
                    if (i > 999) break;
                }
                return cand;
            }
            catch
            {
                // If any path step throws, the fallback is a fixed folder under the temp
                // directory.
                return Path.Combine(Path.GetTempPath(), "解压结果");
            }
        }

        private void DoUnzip()
        {
            string path = _zipPath.Text.Trim();
            if (path.Length == 0 || !File.Exists(path))
            {
                MessageBox.Show("先选一个 zip 包。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Covers a path typed by hand without pressing the view button. If the archive is
            // still empty or unreadable after that, nothing is extracted.
            if (_entries.Count == 0) LoadZip(path);
            if (_entries.Count == 0) return;

            string dest = _destPath.Text.Trim();
            if (dest.Length == 0) { dest = DefaultDest(path); _destPath.Text = _autoDest = dest; _autoZip = path; }

            int enc = 0;
            foreach (ZipItem one in _entries) if (one.Encrypted) enc++;
            // This is information only. Extraction goes ahead and leaves the encrypted entries
            // out.
            if (enc > 0)
                MessageBox.Show("这个包里有 " + enc + " 个文件带密码，本工具不破解密码，会跳过它们。\r\n\r\n如果包是别人加密发的，请用原软件先解密。",
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);

            _doUnzip.Enabled = false;
            Cursor = Cursors.WaitCursor;
            _unBar.Value = 0;

            string decErr;
            int skipped;
            int done = ZipReader.ExtractAll(path, dest, _skipExisting.Checked, out decErr, out skipped,
                delegate(int index, int total, string name)
                {
                    int pct = total == 0 ? 100 : (int)(index * 100.0 / total);
                    if (pct < 0) pct = 0;
                    if (pct > 100) pct = 100;
                    _unBar.Value = pct;
                    _unStatus.Text = "正在解压 " + name;
                    Application.DoEvents();
                });

            Cursor = Cursors.Default;
            _doUnzip.Enabled = true;
            // The bar is forced full even if the callback never ran.
            _unBar.Value = 100;
            _unStatus.Text = "完成：解出 " + done + " 个文件" + (skipped > 0 ? "，跳过 " + skipped + " 项" : "");

            // An error becomes the main message only when nothing at all was extracted. Otherwise
            // it is appended to the success summary.
            if (done == 0 && decErr.Length > 0)
            {
                MessageBox.Show(decErr, "没解出来", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string tip = "解压完成：解出 " + done + " 个文件" + (skipped > 0 ? "，跳过 " + skipped + " 项" : "") + "。\r\n\r\n位置：\r\n" + dest;
            if (decErr.Length > 0) tip += "\r\n\r\n有几项没处理：\r\n" + decErr;
            DialogResult open = MessageBox.Show(tip + "\r\n\r\n打开文件夹看看？", "完成",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (open == DialogResult.Yes) ShowInExplorer(dest);
        }

        /// <summary>
        /// A folder is opened as itself. A file opens its parent folder with the file selected
        /// through /select. The quotes keep paths with spaces as one argument. Paths that no longer
        /// exist, and launch failures, are ignored.
        /// </summary>
        private static void ShowInExplorer(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
                else if (File.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch { }
        }
    }
}
