/*
 * Drives the main window through Ui.Run as a user would: listing images from arguments and drops,
 * removing them, applying size presets, linking the option controls, and enlarging batches beside
 * the sources or into a chosen folder. Each test makes its own temporary folder of solid-colour
 * images. Ui.Dismissing closes and counts any dialog that a click or drop raises, so a test can
 * assert exactly how many appeared. Buttons, labels and combo boxes are found by their visible
 * text, so changing a caption breaks the matching test.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Ookiku.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartsWithTheCommandLineImagesListed()
        {
            string dir = Ui.Folder();
            string a = Ui.Image(Path.Combine(dir, "a.jpg"), 4, 3, Color.Red), b = Ui.Image(Path.Combine(dir, "b.png"), 3, 4, Color.Blue);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
            // The text file is passed too but never listed; only the two image names, without
            // their folders, appear, and the counter shows two against a limit of ten.
            Ui.Run(new[] { a, b, Path.Combine(dir, "notes.txt") }, form =>
            {
                Assert.Equal("おおきく。無料配布版 v1.0.0", form.Text);
                Assert.Equal(new[] { "a.jpg", "b.png" }, Ui.List(form).Items.Cast<string>());
                Assert.NotNull(Ui.Label(form, "2枚 / 10枚まで"));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void DroppedFoldersAddTheirImagesOnceEachUpToTen()
        {
            string dir = Ui.Folder();
            string a = Ui.Image(Path.Combine(dir, "x", "a.jpg"), 4, 3, Color.Red);
            Ui.Image(Path.Combine(dir, "x", "sub", "b.PNG"), 4, 3, Color.Red);
            File.WriteAllText(Path.Combine(dir, "x", "sub", "notes.txt"), "x");
            for (int i = 0; i < 12; i++) Ui.Image(Path.Combine(dir, "y", "c" + i + ".jpg"), 2, 2, Color.Red);
            string extra = Ui.Image(Path.Combine(dir, "extra.jpg"), 2, 2, Color.Red);
            Ui.Run(new[] { a }, async form =>
            {
                ListBox list = Ui.List(form);
                // Dropping folder x together with a.jpg, which is already listed, adds only b.PNG.
                // The search goes into the subfolder, matches the extension in upper case and
                // skips the text file.
                Ui.Drop(form, Path.Combine(dir, "x"), a);
                Assert.Equal(new[] { "a.jpg", "b.PNG" }, list.Items.Cast<string>());
                Assert.NotNull(Ui.Label(form, "2枚 / 10枚まで"));
                Assert.NotNull(Ui.Label(form, "✓ 2枚を追加しました"));
                Assert.NotNull(Ui.Label(form, "設定を確認して"));
                try
                {
                    // With the limit dialog suppressed, the twelve images in y fill the eight free
                    // slots and stop at ten without any dialog. The finally block turns the static
                    // flag off again so that later tests never inherit it.
                    MainForm.SuppressLimitDialog = true;
                    Assert.Equal(0, await Ui.Dismissing(0, () => Ui.Drop(form, Path.Combine(dir, "y"))));
                    Assert.Equal(10, list.Items.Count);
                    MainForm.SuppressLimitDialog = false;
                    // Once the list is full, dropping one more image raises exactly one dialog and
                    // leaves the list unchanged.
                    Assert.Equal(1, await Ui.Dismissing(1, () => Ui.Drop(form, extra)));
                    Assert.Equal(10, list.Items.Count);
                    Assert.DoesNotContain("extra.jpg", list.Items.Cast<string>());
                }
                finally { MainForm.SuppressLimitDialog = false; }
            });
        }

        [Fact]
        public void RemovesTheSelectedImagesAndAnEmptyListConvertsNothing()
        {
            string dir = Ui.Folder();
            string[] paths = new[] { "a", "b", "c" }.Select(n => Ui.Image(Path.Combine(dir, n + ".jpg"), 2, 2, Color.Red)).ToArray();
            Ui.Run(paths, async form =>
            {
                ListBox list = Ui.List(form);
                // Selecting items 0 and 2 removes a and c in one click, leaving b.
                list.SetSelected(0, true); list.SetSelected(2, true);
                Ui.Button(form, "選択を削除").PerformClick();
                Assert.Equal(new[] { "b.jpg" }, list.Items.Cast<string>());
                Assert.NotNull(Ui.Label(form, "1枚 / 10枚まで"));
                list.SetSelected(0, true);
                Ui.Button(form, "選択を削除").PerformClick();
                // With the list empty, the counter label gives way to the drop prompt.
                Assert.NotNull(Ui.Label(form, "＋ 画像・フォルダーを"));
                // Enlarging an empty list raises one dialog and writes nothing, so the folder
                // still holds only the three source images.
                Assert.Equal(1, await Ui.Dismissing(1, () => Ui.Button(form, "おおきくする").PerformClick()));
                Assert.Equal(3, Directory.GetFiles(dir).Length);
            });
        }

        [Fact]
        public void PresetsWriteTheirSizeAndTypingSwitchesToCustom()
        {
            Ui.Run(new string[0], form =>
            {
                ComboBox presets = Ui.Combo(form, "自由入力");
                NumericUpDown[] size = Ui.All(form).OfType<NumericUpDown>().ToArray();
                // Picking preset index 1 writes 2000 into both boxes.
                Assert.Equal(7, presets.Items.Count);
                presets.SelectedIndex = 1;
                Assert.Equal("正方形 2000 × 2000", presets.Text);
                Assert.Equal(new decimal[] { 2000, 2000 }, size.Select(s => s.Value));
                // Editing a box by hand selects the custom entry and keeps the other value, and a
                // later preset still overwrites both.
                size[0].Value = 1234;
                Assert.Equal("自由入力", presets.SelectedItem.ToString());
                Assert.Equal(new decimal[] { 1234, 2000 }, size.Select(s => s.Value));
                presets.SelectedIndex = 4;
                Assert.Equal(new decimal[] { 1920, 1080 }, size.Select(s => s.Value));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void OptionsEnableAndDisableOneAnother()
        {
            Ui.Run(new string[0], form =>
            {
                ComboBox format = Ui.Combo(form, "PNG"), background = Ui.Combo(form, "余白：白"), fit = Ui.Combo(form, "中央を切り抜いて全面にする");
                TrackBar quality = Ui.Find<TrackBar>(form, t => true);
                // The second format disables the quality slider. After the second background is
                // chosen, going back to the first format re-enables the slider and resets the
                // background to its first entry.
                format.SelectedIndex = 1;
                Assert.False(quality.Enabled);
                background.SelectedIndex = 1;
                format.SelectedIndex = 0;
                Assert.True(quality.Enabled);
                Assert.Equal(0, background.SelectedIndex);
                // The second fit mode disables the background choice, and the first brings it
                // back.
                fit.SelectedIndex = 1;
                Assert.False(background.Enabled);
                fit.SelectedIndex = 0;
                Assert.True(background.Enabled);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void SavesIntoAChosenFolderWithACleanSuffixOnlyWhenItExists()
        {
            string dir = Ui.Folder(), output = Path.Combine(dir, "out");
            string a = Ui.Image(Path.Combine(dir, "a.png"), 4, 2, Color.Red);
            Ui.Run(new[] { a }, async form =>
            {
                // Unchecking the form's only check box enables the folder box and the button
                // beside it.
                Ui.Find<CheckBox>(form, c => true).Checked = false;
                TextBox folder = Ui.Find<TextBox>(form, t => t.Text == ""), suffix = Ui.Find<TextBox>(form, t => t.Text == "_large");
                Assert.True(folder.Enabled);
                Assert.True(Ui.Button(form, "選ぶ").Enabled);
                folder.Text = output;
                // The folder does not exist yet, so the click raises one dialog and no file is
                // written beside the source.
                Assert.Equal(1, await Ui.Dismissing(1, () => Ui.Button(form, "おおきくする").PerformClick()));
                Assert.Single(Directory.GetFiles(dir));
                Directory.CreateDirectory(output);
                // Once the folder exists, the trailing slash is dropped from the suffix and preset
                // 5 sets 1280 by 720. The PNG source is then saved as a JPEG named a_big.jpg.
                suffix.Text = "_big/";
                Ui.Combo(form, "自由入力").SelectedIndex = 5;
                Assert.Equal(1, await Ui.Dismissing(1, () => Ui.Button(form, "おおきくする").PerformClick()));
                using (var image = Image.FromFile(Path.Combine(output, "a_big.jpg"))) Assert.Equal(new Size(1280, 720), image.Size);
            });
        }

        [Fact]
        public void EnlargesTheBatchBesideEachImageWithoutOverwriting()
        {
            string dir = Ui.Folder();
            string a = Ui.Image(Path.Combine(dir, "a.jpg"), 40, 20, Color.Red), b = Ui.Image(Path.Combine(dir, "b.png"), 20, 40, Color.Blue);
            string broken = Path.Combine(dir, "broken.jpg");
            File.WriteAllText(broken, "not an image");
            // This existing a_large.jpg must survive, so the new output for a.jpg is named
            // a_large_2.jpg instead.
            File.WriteAllText(Path.Combine(dir, "a_large.jpg"), "kept");
            Ui.Run(new[] { a, broken, b }, async form =>
            {
                Assert.Equal(1, await Ui.Dismissing(1, () => Ui.Button(form, "おおきくする").PerformClick()));
                // The broken file counts as one failure without stopping the batch. The progress
                // bar reaches 3 because every item is counted, and the button is enabled again
                // afterward.
                Assert.NotNull(Ui.Label(form, "完了：2枚／失敗 1枚"));
                ProgressBar progress = Ui.Find<ProgressBar>(form, p => true);
                Assert.Equal(3, progress.Value);
                Assert.True(Ui.Button(form, "おおきくする").Enabled);
            });
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "a_large.jpg")));
            foreach (string name in new[] { "a_large_2.jpg", "b_large.jpg" })
                using (var image = Image.FromFile(Path.Combine(dir, name))) Assert.Equal(new Size(3000, 3000), image.Size);
            // Six files remain: the three inputs, the kept a_large.jpg, and the two new 3000 by
            // 3000 outputs.
            Assert.Equal(6, Directory.GetFiles(dir).Length);
        }
    }
}
