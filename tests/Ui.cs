using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Under Mono the window tests hung while the image tests ran beside them on another thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ookiku.Tests
{
    /// <summary>
    /// Opens the main window as Program.Main does, on an STA thread with its own message loop, and
    /// finds its controls the way a user would: by their text and their place.
    /// </summary>
    internal static class Ui
    {
        // Mono posts every await's continuation to the thread that first made a window, so all
        // windows are run, one after another, on that one thread.
        private static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() => { foreach (Action run in windows.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(string[] args, Func<MainForm, Task> body)
        {
            Exception error = null;
            var closed = new ManualResetEventSlim();
            windows.Add(() =>
            {
                try
                {
                    var form = new MainForm(args);
                    form.Shown += async (s, e) =>
                    {
                        try { await body(form); }
                        catch (Exception ex) { error = ex; }
                        Application.ExitThread();
                    };
                    Application.Run(form);
                }
                catch (Exception ex) { error = ex; }
                closed.Set();
            });
            Assert.True(closed.Wait(TimeSpan.FromSeconds(120)), "the window did not close");
            if (error != null) throw new Exception("in the window: " + error.Message, error);
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Form form, Func<T, bool> match) where T : Control { return All(form).OfType<T>().Single(match); }
        public static Button Button(Form form, string text) { return Find<Button>(form, b => b.Text == text); }
        public static ComboBox Combo(Form form, string item) { return Find<ComboBox>(form, c => c.Items.Cast<object>().Any(i => i.ToString() == item)); }
        public static ListBox List(Form form) { return Find<ListBox>(form, l => true); }
        public static Label Label(Form form, string start) { return Find<Label>(form, l => l.Text.StartsWith(start)); }

        /// <summary>
        /// Closes each dialog that opens over the main window, such as a MessageBox, while the
        /// action runs and until `expected` of them have been closed; returns how many there were.
        /// </summary>
        public static async Task<int> Dismissing(int expected, Action action)
        {
            var closed = new HashSet<Form>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToArray()) { f.Close(); closed.Add(f); }
                };
                timer.Start();
                action();
                for (int i = 0; i < 600 && (closed.Count < expected || Application.OpenForms.Count > 1); i++) await Task.Delay(50);
            }
            // This may have resumed inside the closed dialog's own message loop; one more wait
            // lets that loop end before the test goes on, and the window is closed outside it.
            await Task.Delay(100);
            return closed.Count;
        }

        /// <summary>
        /// Drops the paths onto the control as the framework does for a drag from a file manager.
        /// </summary>
        public static void Drop(Control target, params string[] paths)
        {
            var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
            typeof(Control).GetMethod("OnDragEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { args });
            Assert.Equal(DragDropEffects.Copy, args.Effect);
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { args });
        }

        public static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "ookiku-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Image(string path, int width, int height, Color color)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var b = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(color);
                b.Save(path, path.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return path;
        }
    }
}
