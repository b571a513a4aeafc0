/*
 * A Windows Forms window that collects image files and enlarges each one to a chosen width and
 * height. Paths come from command-line arguments, file and folder dialogs, or drag and drop.
 * AddPaths filters them by extension, expands folders recursively, removes duplicates and caps the
 * list at MaxFiles. The files list and the list box stay parallel by index. On convert,
 * ConvertAllAsync reads every setting and copies the list once, then hands each file to
 * ImageConverter.Convert on a worker thread, one at a time, and counts successes and failures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ookiku
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Shared palette: navy for headings, blue for accents and the main button, pale for the
        /// drop zone, and muted for secondary text.
        /// </summary>
        private readonly Color navy = Color.FromArgb(26, 38, 64);
        private readonly Color blue = Color.FromArgb(52, 96, 214);
        private readonly Color pale = Color.FromArgb(239, 244, 255);
        private readonly Color muted = Color.FromArgb(91, 105, 132);
        /// <summary>
        /// Full paths of queued images. Index i always matches fileList.Items[i], which shows only
        /// the file name, so every add or remove must touch both lists.
        /// </summary>
        private readonly List<string> files = new List<string>();
        /// <summary>
        /// Kept lowercase because AddPaths lowercases each extension before comparing, so ".JPG"
        /// and ".jpg" both match.
        /// </summary>
        private readonly string[] extensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        /// <summary>
        /// Caps the queue. AddPaths stops adding at this count, and CountText shows it as the
        /// limit.
        /// </summary>
        private const int MaxFiles = 10;
        private const string EditionName = "おおきく。無料配布版 v1.0.0";
        private const string EditionShort = "無料版";
        /// <summary>
        /// When true, AddPaths still enforces MaxFiles but shows no message about files that went
        /// over the limit.
        /// </summary>
        internal static bool SuppressLimitDialog = false;
        private ListBox fileList;
        private Label countLabel, dropLabel;
        private ComboBox presetBox, fitBox, formatBox, backgroundBox;
        private NumericUpDown widthBox, heightBox;
        private TrackBar qualityBar;
        private Label qualityValue;
        private CheckBox sameFolderBox;
        private TextBox outputBox, suffixBox;
        private ProgressBar progress;
        private Label statusLabel;
        private Button convertButton;
        /// <summary>
        /// Set while ApplyPreset writes preset sizes, so the width and height ValueChanged handlers
        /// don't switch the preset box to the custom entry.
        /// </summary>
        private bool changingSize;

        public MainForm(string[] args)
        {
            Text = EditionName;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(960, 680);
            Size = new Size(1080, 760);
            Font = new Font("Yu Gothic UI", 10f);
            BackColor = Color.FromArgb(246, 248, 252);
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            BuildUi();
            // Paths given on the command line go through the same filtering and limit as dropped
            // paths.
            if (args != null && args.Length > 0) AddPaths(args);
        }

        private void BuildUi()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White, Padding = new Padding(28, 17, 28, 12) };
            var mark = new Label { Text = "大", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = blue, Font = new Font("Yu Gothic UI", 24f, FontStyle.Bold), Size = new Size(58, 58), Location = new Point(28, 17) };
            var title = new Label { Text = EditionName, AutoSize = true, ForeColor = navy, Font = new Font("Yu Gothic UI", 21f, FontStyle.Bold), Location = new Point(104, 17) };
            var subtitle = new Label { Text = "小さい画像を、指定したサイズへまとめて拡大（無料版）", AutoSize = true, ForeColor = muted, Location = new Point(107, 56) };
            header.Controls.AddRange(new Control[] { mark, title, subtitle });
            Controls.Add(header);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 86, BackColor = Color.White, Padding = new Padding(26, 13, 26, 14) };
            statusLabel = new Label { Text = "画像を追加してください", ForeColor = muted, AutoSize = true, Location = new Point(26, 13) };
            progress = new ProgressBar { Location = new Point(26, 42), Height = 9, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            convertButton = MakeButton("おおきくする", blue, Color.White);
            convertButton.Size = new Size(210, 50);
            // The footer's width isn't final at this point, so this position is only a starting
            // value; the Resize handler below recomputes it.
            convertButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; convertButton.Location = new Point(footer.ClientSize.Width - 236, 14);
            convertButton.Click += async (s, e) => await ConvertAllAsync();
            // The progress bar takes the width not used by the button, but never less than 200
            // pixels. The button stays 236 pixels in from the right edge.
            footer.Resize += (s, e) => { progress.Width = Math.Max(200, footer.ClientSize.Width - 290); convertButton.Left = footer.ClientSize.Width - 236; };
            footer.Controls.AddRange(new Control[] { statusLabel, progress, convertButton });
            Controls.Add(footer);

            var main = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 18), ColumnCount = 2, RowCount = 1 };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56f));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44f));
            Controls.Add(main);
            // Docked controls are laid out in reverse z-order. Moving the Fill panel to the front
            // makes it take only the space left between the header and the footer.
            main.BringToFront();

            Panel left = Card(); left.Margin = new Padding(0, 0, 10, 0); main.Controls.Add(left, 0, 0);
            BuildLeft(left);
            Panel right = Card(); right.Margin = new Padding(10, 0, 0, 0); main.Controls.Add(right, 1, 0);
            BuildRight(right);
        }

        private Panel Card() { return new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(18) }; }
        private void BuildLeft(Panel card)
        {
            card.Padding = new Padding(18);

            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0), Padding = new Padding(0) };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            card.Controls.Add(page);

            // The drop zone, its label and the form all share the same drag handlers. A drop lands
            // in AddPaths wherever the pointer is, and clicking the zone opens the file dialog.
            var drop = new Panel { Dock = DockStyle.Fill, BackColor = pale, AllowDrop = true, Padding = new Padding(8), Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 8) };
            dropLabel = new Label { Text = "＋ 画像・フォルダーをここへドロップ", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = navy, Font = new Font("Yu Gothic UI", 14f, FontStyle.Bold), AllowDrop = true };
            drop.Controls.Add(dropLabel);
            drop.Click += (s, e) => ChooseFiles();
            dropLabel.Click += (s, e) => ChooseFiles();
            drop.DragEnter += OnDragEnter;
            drop.DragDrop += OnDragDrop;
            dropLabel.DragEnter += OnDragEnter;
            dropLabel.DragDrop += OnDragDrop;
            page.Controls.Add(drop, 0, 0);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
            Button pick = MakeButton("画像を選ぶ", pale, blue); pick.Click += (s, e) => ChooseFiles();
            Button folder = MakeButton("フォルダーを選ぶ", Color.FromArgb(244, 246, 250), navy); folder.Click += (s, e) => ChooseFolder();
            Button remove = MakeButton("選択を削除", Color.FromArgb(244, 246, 250), navy); remove.Click += (s, e) => RemoveSelected();
            buttons.Controls.AddRange(new Control[] { pick, folder, remove });
            page.Controls.Add(buttons, 0, 1);

            fileList = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                SelectionMode = SelectionMode.MultiExtended,
                Font = new Font("Yu Gothic UI", 10f),
                IntegralHeight = false,
                HorizontalScrollbar = true,
                Margin = new Padding(2, 6, 2, 4)
            };
            page.Controls.Add(fileList, 0, 2);

            // Added last, after fileList and the drop label exist, because CountText reads
            // files.Count.
            countLabel = new Label { Text = CountText(), ForeColor = muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(2, 0, 0, 0) };
            page.Controls.Add(countLabel, 0, 3);
        }
        private void BuildRight(Panel card)
        {
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var p = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(2) };
            scroll.Controls.Add(p); card.Controls.Add(scroll);
            AddSection(p, "仕上がりサイズ");
            presetBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 350, Height = 34, Margin = new Padding(0, 6, 0, 8) };
            presetBox.Items.Add(new Preset("配布用 3000 × 3000", 3000, 3000));
            presetBox.Items.Add(new Preset("正方形 2000 × 2000", 2000, 2000));
            presetBox.Items.Add(new Preset("BOOTH 1500 × 1500", 1500, 1500));
            presetBox.Items.Add(new Preset("スマホ壁紙 1080 × 1920", 1080, 1920));
            presetBox.Items.Add(new Preset("フルHD 1920 × 1080", 1920, 1080));
            presetBox.Items.Add(new Preset("YouTube・HD 1280 × 720", 1280, 720));
            presetBox.Items.Add(new Preset("自由入力", 0, 0));
            // The custom entry has size 0 × 0 and must stay last, because SelectCustom selects the
            // final item.
            presetBox.SelectedIndexChanged += (s, e) => ApplyPreset(); p.Controls.Add(presetBox);
            FlowLayoutPanel sizeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0,0,0,3) };
            // Editing either size by hand moves the preset box to the custom entry, unless
            // ApplyPreset is the one changing the values.
            widthBox = SizeBox(); heightBox = SizeBox(); widthBox.ValueChanged += (s,e)=>SelectCustom(); heightBox.ValueChanged += (s,e)=>SelectCustom();
            sizeRow.Controls.Add(widthBox); sizeRow.Controls.Add(new Label { Text = "×", AutoSize = true, Padding = new Padding(6,8,6,0), ForeColor = muted }); sizeRow.Controls.Add(heightBox); p.Controls.Add(sizeRow);
            p.Controls.Add(Hint("完成画像は、ここで指定した縦×横のサイズになります。"));

            fitBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 350, Margin = new Padding(0,9,0,3) }; fitBox.Items.Add("切らずに全体を入れる（余白あり）"); fitBox.Items.Add("中央を切り抜いて全面にする"); fitBox.SelectedIndex = 0; fitBox.SelectedIndexChanged += (s,e)=>UpdateOptionState(); p.Controls.Add(fitBox);

            AddSection(p, "保存形式と余白");
            formatBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 350, Margin = new Padding(0,6,0,5) }; formatBox.Items.Add("JPEG"); formatBox.Items.Add("PNG"); formatBox.SelectedIndex = 0; formatBox.SelectedIndexChanged += (s,e)=>UpdateOptionState(); p.Controls.Add(formatBox);
            backgroundBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 350, Margin = new Padding(0,3,0,5) }; backgroundBox.Items.Add("余白：白"); backgroundBox.Items.Add("余白：透明（PNGのみ）"); backgroundBox.SelectedIndex = 0; p.Controls.Add(backgroundBox);
            FlowLayoutPanel quality = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0,3,0,0) };
            quality.Controls.Add(new Label { Text = "JPEG画質", Width = 80, Padding = new Padding(0,8,0,0), ForeColor = navy });
            qualityBar = new TrackBar { Minimum = 60, Maximum = 100, Value = 92, TickFrequency = 5, Width = 210 };
            qualityValue = new Label { Text = "92", Width = 34, Padding = new Padding(0,8,0,0), ForeColor = blue };
            qualityBar.ValueChanged += (s,e)=>qualityValue.Text = qualityBar.Value.ToString(CultureInfo.InvariantCulture);
            quality.Controls.Add(qualityBar); quality.Controls.Add(qualityValue); p.Controls.Add(quality);

            AddSection(p, "保存先");
            sameFolderBox = new CheckBox { Text = "元画像と同じフォルダーに保存", Checked = true, AutoSize = true, ForeColor = navy, Margin = new Padding(0,7,0,5) };
            // When saving next to the source images, the output path box and its browse button are
            // disabled.
            sameFolderBox.CheckedChanged += (s,e) => { outputBox.Enabled = !sameFolderBox.Checked; UpdateBrowseButton(); };
            p.Controls.Add(sameFolderBox);
            FlowLayoutPanel output = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0,0,0,4) };
            outputBox = new TextBox { Width = 260, Enabled = false };
            // The browse button has no field of its own. It is found by this Name in
            // UpdateBrowseButton.
            Button browse = MakeButton("選ぶ", Color.FromArgb(244, 246, 250), navy); browse.Name = "BrowseOutput"; browse.Enabled = false; browse.Click += (s,e) => ChooseOutput();
            output.Controls.AddRange(new Control[] { outputBox, browse }); p.Controls.Add(output);
            FlowLayoutPanel suffix = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            suffix.Controls.Add(new Label { Text = "ファイル名末尾", Width = 105, Padding = new Padding(0,7,0,0), ForeColor = navy }); suffixBox = new TextBox { Text = "_large", Width = 170 }; suffix.Controls.Add(suffixBox); p.Controls.Add(suffix);
            p.Controls.Add(Hint("元画像は上書きしません。同名なら連番を付けます。"));
            // Selecting the first preset here runs ApplyPreset, which loads its 3000 × 3000 size
            // into the boxes.
            presetBox.SelectedIndex = 0;
        }
        /// <summary>
        /// Width and height range from 1 to 12000 pixels, so ConvertAllAsync always passes positive
        /// sizes.
        /// </summary>
        private NumericUpDown SizeBox() { return new NumericUpDown { Minimum = 1, Maximum = 12000, Value = 3000, Width = 145, Height = 32, TextAlign = HorizontalAlignment.Center, ThousandsSeparator = true, Font = new Font("Yu Gothic UI", 11f) }; }
        private void AddSection(TableLayoutPanel panel, string text) { panel.Controls.Add(new Label { Text = text, AutoSize = true, ForeColor = navy, Font = new Font("Yu Gothic UI", 11f, FontStyle.Bold), Margin = new Padding(0, 10, 0, 0) }); }
        private Label Hint(string text) { return new Label { Text = text, AutoSize = true, MaximumSize = new Size(350, 0), ForeColor = muted, Font = new Font("Yu Gothic UI", 8.5f) }; }
        private Button MakeButton(string text, Color back, Color fore) { return new Button { Text = text, AutoSize = true, Height = 34, Padding = new Padding(11,3,11,3), FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore, FlatAppearance = { BorderSize = 0 }, Cursor = Cursors.Hand }; }
        /// <summary>
        /// The custom entry (Width 0) leaves the current numbers alone. Other presets set both
        /// boxes, with changingSize on so the boxes' ValueChanged handlers don't reselect the
        /// custom entry.
        /// </summary>
        private void ApplyPreset() { var p = presetBox.SelectedItem as Preset; if (p == null || p.Width == 0) return; changingSize = true; widthBox.Value = p.Width; heightBox.Value = p.Height; changingSize = false; }
        /// <summary>
        /// The null and count checks cover calls made before the preset box is built or filled.
        /// </summary>
        private void SelectCustom() { if (!changingSize && presetBox != null && presetBox.Items.Count > 0) presetBox.SelectedIndex = presetBox.Items.Count - 1; }
        /// <summary>
        /// Quality applies only to JPEG, and the background choice only to the fit-without-cropping
        /// mode. Transparency isn't possible in JPEG, so choosing JPEG resets the background to
        /// white.
        /// </summary>
        private void UpdateOptionState() { bool jpg = formatBox.SelectedIndex == 0; qualityBar.Enabled = jpg; qualityValue.Enabled = jpg; backgroundBox.Enabled = fitBox.SelectedIndex == 0; if (jpg && backgroundBox.SelectedIndex == 1) backgroundBox.SelectedIndex = 0; }
        /// <summary>
        /// Scans the output box's sibling controls for the button named BrowseOutput and matches
        /// its enabled state to the output box.
        /// </summary>
        private void UpdateBrowseButton() { foreach (Control c in outputBox.Parent.Controls) if (c.Name == "BrowseOutput") c.Enabled = !sameFolderBox.Checked; }

        private void ChooseFiles()
        {
            using (var dialog = new OpenFileDialog { Title = "拡大する画像を選択", Filter = "画像|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff", Multiselect = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
        }
        private void ChooseFolder()
        {
            using (var dialog = new FolderBrowserDialog { Description = "画像が入ったフォルダーを選択" })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { dialog.SelectedPath });
        }
        private void ChooseOutput()
        {
            using (var dialog = new FolderBrowserDialog { Description = "保存先フォルダーを選択" })
                if (dialog.ShowDialog(this) == DialogResult.OK) outputBox.Text = dialog.SelectedPath;
        }
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file-list data gets the Copy effect. Any other data gets None, so no DragDrop
            // event follows.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) AddPaths(paths);
        }
        /// <summary>
        /// Builds the candidates first, then merges them into the queue, then refreshes the labels.
        /// A path that throws while being checked or listed is skipped silently, and the other
        /// paths are still used.
        /// </summary>
        private void AddPaths(IEnumerable<string> paths)
        {
            List<string> found = new List<string>();
            int countBeforeAdding = files.Count;
            foreach (string p in paths)
            {
                try
                {
                    // A file must have an allowed extension. GetFullPath makes the same file given
                    // by different relative paths compare equal. A folder is walked recursively
                    // and only its image files are kept.
                    if (File.Exists(p) && extensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                        found.Add(Path.GetFullPath(p));
                    else if (Directory.Exists(p))
                        found.AddRange(FilesIn(p)
                            .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant())));
                }
                catch { }
            }
            // Duplicates are removed case-insensitively, both within this batch and against files
            // already queued.
            foreach (string f in found.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Once the cap is reached, the remaining candidates are dropped without being
                // added.
                if (files.Count >= MaxFiles) break;
                if (!files.Contains(f, StringComparer.OrdinalIgnoreCase)) { files.Add(f); fileList.Items.Add(Path.GetFileName(f)); }
            }
            countLabel.Text = CountText();
            // The drop label switches between a count of queued images and the empty prompt. The
            // same text logic appears in RemoveSelected.
            dropLabel.Text = files.Count > 0 ? "✓ " + files.Count.ToString("N0") + "枚を追加しました\r\nさらに画像・フォルダーをドロップできます" : "＋ 画像・フォルダーをここへドロップ";
            dropLabel.Font = new Font("Yu Gothic UI", files.Count > 0 ? 12f : 14f, FontStyle.Bold);
            statusLabel.Text = files.Count > 0 ? "設定を確認して「おおきくする」を押してください" : "画像を追加してください";
            // Counts candidates that weren't already in the queue before this call. Example: 8
            // queued plus 5 new files gives 13, which is over 10, so the message appears; only 2
            // of the 5 were added.
            int rejected = found.Distinct(StringComparer.OrdinalIgnoreCase).Count(f => !files.Take(countBeforeAdding).Contains(f, StringComparer.OrdinalIgnoreCase));
            if (countBeforeAdding + rejected > MaxFiles && !SuppressLimitDialog)
                MessageBox.Show(this, "無料配布版は一度に10枚までです。\r\n11枚以上をまとめて処理する場合は、一度に1,000枚まで対応するBOOTH有料版をご利用ください。", "おおきく。無料配布版", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Lists a folder's files and those of its subfolders. A subfolder that can't be read is
        /// skipped, so the files in the rest of the folder are still found.
        /// </summary>
        private static IEnumerable<string> FilesIn(string folder)
        {
            // Files are read before subfolders, so the files directly in a folder come ahead of
            // those in its subfolders. Subfolders are walked lazily, as the caller enumerates the
            // result.
            string[] here, subfolders;
            try { here = Directory.GetFiles(folder); subfolders = Directory.GetDirectories(folder); }
            catch (UnauthorizedAccessException) { return new string[0]; }
            return here.Concat(subfolders.SelectMany(FilesIn));
        }
        private void RemoveSelected()
        {
            // Removing from the highest index down keeps the lower indexes valid. Removing the
            // same index from both lists keeps them parallel.
            foreach (int i in fileList.SelectedIndices.Cast<int>().OrderByDescending(i => i).ToArray())
            { files.RemoveAt(i); fileList.Items.RemoveAt(i); }
            countLabel.Text = CountText();
            dropLabel.Text = files.Count > 0 ? "✓ " + files.Count.ToString("N0") + "枚を追加しました\r\nさらに画像・フォルダーをドロップできます" : "＋ 画像・フォルダーをここへドロップ";
            dropLabel.Font = new Font("Yu Gothic UI", files.Count > 0 ? 12f : 14f, FontStyle.Bold);
        }
        /// <summary>
        /// Files are converted one at a time. Each conversion runs on the thread pool, and after
        /// each await the code resumes on the UI thread, so the progress bar and labels can be
        /// updated directly.
        /// </summary>
        private async Task ConvertAllAsync()
        {
            if (files.Count == 0) { MessageBox.Show(this, "拡大する画像を追加してください。", "おおきく。", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A separate output folder must already exist; it is not created here.
            if (!sameFolderBox.Checked && !Directory.Exists(outputBox.Text)) { MessageBox.Show(this, "保存先フォルダーを選んでください。", "おおきく。", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Every setting is read once, before the loop, so changing a control during the run
            // doesn't affect files still waiting.
            int targetWidth = (int)widthBox.Value, targetHeight = (int)heightBox.Value;
            bool crop = fitBox.SelectedIndex == 1;
            string format = formatBox.SelectedIndex == 0 ? "jpg" : "png";
            bool transparent = format == "png" && backgroundBox.SelectedIndex == 1;
            long quality = qualityBar.Value; string suffix = SanitizeSuffix(suffixBox.Text), outputRoot = outputBox.Text;
            // The work list is a copy, so removing files during the run changes neither the loop
            // nor its indexes. The disabled button prevents a second run from overlapping.
            string[] work = files.ToArray(); convertButton.Enabled = false; progress.Maximum = work.Length; progress.Value = 0;
            int ok = 0, failed = 0;
            for (int i = 0; i < work.Length; i++)
            {
                string source = work[i]; statusLabel.Text = "変換中 " + (i + 1) + " / " + work.Length + "：" + Path.GetFileName(source);
                try
                {
                    string directory = sameFolderBox.Checked ? Path.GetDirectoryName(source) : outputRoot;
                    // The output name is the source name plus the suffix and the chosen format's
                    // extension, made unique before conversion starts. Example: photo.png with
                    // "_large" in JPEG mode gives photo_large.jpg.
                    string output = UniquePath(directory, Path.GetFileNameWithoutExtension(source) + suffix, "." + format);
                    await Task.Run(() =>
                    {
                        ImageConverter.Convert(source, output, targetWidth, targetHeight, crop, format, transparent, quality);
                    });
                    ok++;
                }
                catch { failed++; }
                // The bar advances whether the file succeeded or failed, so it always reaches
                // work.Length.
                progress.Value = i + 1;
            }
            convertButton.Enabled = true;
            statusLabel.Text = "完了：" + ok + "枚" + (failed > 0 ? "／失敗 " + failed + "枚" : "");
            MessageBox.Show(this, failed == 0 ? ok + "枚の画像を保存しました。" : ok + "枚を保存、" + failed + "枚を変換できませんでした。", "おおきく。", MessageBoxButtons.OK, failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Drops characters not allowed in file names. Example: "_big?" becomes "_big". A blank
        /// suffix, or one made only of invalid characters, falls back to "_large".
        /// </summary>
        private string SanitizeSuffix(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "_large";
            string clean = new string(value.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            return string.IsNullOrWhiteSpace(clean) ? "_large" : clean;
        }
        private string CountText() { return files.Count.ToString("N0") + "枚 / " + MaxFiles.ToString("N0") + "枚まで（無料版）"; }
        /// <summary>
        /// Tries the plain name first, then numbered names from 2 up. Example: if a_large.jpg and
        /// a_large_2.jpg exist, the result is a_large_3.jpg.
        /// </summary>
        private string UniquePath(string directory, string baseName, string extension)
        {
            string path = Path.Combine(directory, baseName + extension); int n = 2;
            while (File.Exists(path)) path = Path.Combine(directory, baseName + "_" + n++ + extension);
            return path;
        }
    }

    /// <summary>
    /// One entry in the size list. Width 0 marks the custom entry, for which ApplyPreset leaves the
    /// size boxes unchanged.
    /// </summary>
    internal sealed class Preset
    {
        private readonly string name;
        public Preset(string name, int width, int height) { this.name = name; Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// The preset list shows each item's ToString, so this is the text a user sees.
        /// </summary>
        public override string ToString() { return name; }
    }
}
