/*
 * Drives ShowPicForm, the picture viewer, through handler and field names given as strings to
 * Ui.Call and Ui.Get, so each string must match a member name of ShowPicForm. Every test starts
 * with Ui.Reset. It builds its pictures with MakePicture, so their sizes and colours are known. It
 * opens the viewer either for one picture (OpenOne) or on the first of a list loaded into a panel
 * (OpenList). It closes each form in a finally block. The assertions check zoom steps and limits,
 * paging and its messages, print pages, drawn strokes with undo and redo, saving, and load
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CoursePlayer.Tests
{
    public class PictureViewerTests
    {
        /// <summary>
        /// Writes a solid-colour PNG of the given size under a fixed name in the temp folder,
        /// replacing any earlier file, and returns its path; the known size and colour let tests
        /// check page sizes and pixel colours.
        /// </summary>
        private static string MakePicture(string name, int width, int height, Color color)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            using (var bitmap = new Bitmap(width, height))
            {
                // The Graphics object is disposed before the save, so the fill is finished when
                // the bitmap is written.
                using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>The viewer as pictureBox1's double click opens it, for one picture.</summary>
        private static ShowPicForm OpenOne(string path, bool print = true, bool save = true)
        {
            return Ui.Run(() =>
            {
                // The calling PictureBox carries the same path and print and save rights in its
                // Tag that the constructor gets.
                var caller = new PictureBox { Tag = new PictureBoxExtraData { ImageFilePath = path, EnablePrint = print, EnableSave = save } };
                var form = new ShowPicForm(path, print, save, caller);
                form.Show();
                return form;
            });
        }

        /// <summary>The viewer as a thumbnail click opens it, on the first of a picture list.</summary>
        private static ShowPicForm OpenList(params string[] paths)
        {
            return Ui.Run(() =>
            {
                var panel = new FlowLayoutPanel();
                // Thumbnails for every path are loaded into the panel before the viewer is built
                // on it, so the viewer has the whole list to page through; the handler passed here
                // does nothing.
                new SyncImageBatchLoader(panel, (s, e) => { }).LoadImagesBatch(new List<string>(paths), true, true);
                var form = new ShowPicForm(paths[0], true, true, panel);
                form.Show();
                return form;
            });
        }

        private static void Close(Form form) => Ui.Run(() => { form.Hide(); form.Dispose(); });

        private static void Key(ShowPicForm form, string handler, Keys keys) =>
            Ui.Run(() => Ui.Call(form, handler, form, new KeyEventArgs(keys)));

        /// <summary>
        /// Always a single left-button click with no wheel delta, at client coordinates x and y.
        /// </summary>
        private static void Mouse(ShowPicForm form, string handler, int x, int y) =>
            Ui.Run(() => Ui.Call(form, handler, form, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)));

        /// <summary>
        /// Zoom in and out in steps of 0.1 up to five times, keeping the picture's proportions and
        /// releasing the copy each click loads, and back to the fit size.
        /// </summary>
        [Fact]
        public void ZoomStepsAndLimits()
        {
            Ui.Reset();
            ShowPicForm form = OpenOne(MakePicture("zoom.png", 80, 60, Color.Green));
            try
            {
                float Factor() => Ui.Run(() => Ui.Get<float>(form, "zoomFactor"));
                Ui.Run(() => Ui.Call(form, "btnZoomIn_Click", form, EventArgs.Empty));
                // One zoom-in from the fit size takes the factor from 1.0 to 1.1, compared to
                // three decimal places.
                Assert.Equal(1.1f, Factor(), 3);
                // The image held after the zoom-in is kept, so that after the zoom-out reading its
                // Width is expected to throw, which shows that copy was disposed.
                Image loaded = Ui.Run(() => Ui.Get<Image>(form, "originalImage"));
                Ui.Run(() => Ui.Call(form, "btnZoomOut_Click", form, EventArgs.Empty));
                Assert.Equal(1.0f, Factor(), 3);
                Assert.ThrowsAny<Exception>(() => Ui.Run(() => loaded.Width));
                // Unlimited, 45 more clicks from 1.0 would reach 5.5; the factor is expected to
                // stop at 5, and the lower bound 4.99 leaves room for float rounding over many 0.1
                // steps.
                for (int i = 0; i < 45; i++) Ui.Run(() => Ui.Call(form, "btnZoomIn_Click", form, EventArgs.Empty));
                Assert.True(Factor() >= 4.99f && Factor() < 5.1f);
                Size zoomed = Ui.Run(() => Ui.Get<PictureBox>(form, "pictureBox1").Image.Size);
                // Width*60/(Height*80) is 1 when the zoomed size keeps the 80x60 proportions, e.g.
                // 400x300 gives 24000/24000; 1% is allowed for rounding.
                Assert.InRange(zoomed.Width * 60f / (zoomed.Height * 80f), 0.99f, 1.01f);
                Ui.Run(() => Ui.Call(form, "btnResetSize_Click", form, EventArgs.Empty));
                Assert.Equal(1.0f, Factor(), 3);
                PictureBox box = Ui.Get<PictureBox>(form, "pictureBox1");
                Assert.Equal(Ui.Run(() => box.Image.Size), Ui.Run(() => box.Size));
            }
            finally
            {
                Close(form);
            }
        }

        /// <summary>After a page change, zoom and 默认尺寸 scale that page's picture, not the first one's.</summary>
        [Fact]
        public void ZoomAfterPageChangeFitsThatPage()
        {
            Ui.Reset();
            // The first page is tall (300x450) and the second wide (600x300); after the next-page
            // click, zoom and reset must both give a wider-than-tall image, which they would not
            // if sized from the first page.
            ShowPicForm form = OpenList(MakePicture("tall.png", 300, 450, Color.Red), MakePicture("wide.png", 600, 300, Color.Blue));
            try
            {
                PictureBox box = Ui.Get<PictureBox>(form, "pictureBox1");
                Ui.Run(() => Ui.Call(form, "btnNext_Click", form, EventArgs.Empty));
                Ui.Run(() => Ui.Call(form, "btnZoomIn_Click", form, EventArgs.Empty));
                Size zoomed = Ui.Run(() => box.Image.Size);
                Ui.Run(() => Ui.Call(form, "btnResetSize_Click", form, EventArgs.Empty));
                Size reset = Ui.Run(() => box.Image.Size);
                Assert.True(zoomed.Width > zoomed.Height && reset.Width > reset.Height, zoomed + " " + reset);
            }
            finally
            {
                Close(form);
            }
        }

        /// <summary>
        /// Pages by button and arrow key with the first/last page messages; a page that cannot be
        /// loaded says so and keeps the page; in the one-picture viewer the arrow keys only say so.
        /// </summary>
        [Fact]
        public void PagesByButtonAndArrowKeys()
        {
            Ui.Reset();
            string first = MakePicture("p1.png", 40, 30, Color.Red);
            ShowPicForm form = OpenList(first, MakePicture("p2.png", 30, 50, Color.Blue));
            try
            {
                PictureBox box = Ui.Get<PictureBox>(form, "pictureBox1");
                Ui.Run(() => Ui.Call(form, "btnNext_Click", form, EventArgs.Empty));
                // The second picture's own 30x50 size shows the page changed.
                Assert.Equal(new Size(30, 50), Ui.Run(() => box.Image.Size));
                Key(form, "ShowPicForm_KeyDown", Keys.Right);
                // Right on the last page produces the last-page message as the first entry of
                // Ui.Messages.
                Assert.Equal("已经是最后一页", Ui.Messages[0]);
                Key(form, "ShowPicForm_KeyDown", Keys.Left);
                Assert.Equal(new Size(40, 30), Ui.Run(() => box.Image.Size));
                Ui.Run(() => Ui.Call(form, "btnPrev_Click", form, EventArgs.Empty));
                Assert.Equal("已经是第一页", Ui.Messages[1]);

                // Print all: the print dialog is cancelled here; its document prints every page.
                Ui.Run(() => Ui.Call(form, "btnPrintAll_Click", form, EventArgs.Empty));
                // Each call draws the next page; the red first picture reports more pages, and the
                // blue second one ends the document.
                foreach (var (color, more) in new[] { (Color.Red, true), (Color.Blue, false) })
                {
                    using (var page = new Bitmap(50, 50))
                    using (var g = Graphics.FromImage(page))
                    {
                        var bounds = new Rectangle(0, 0, 50, 50);
                        // The same 50x50 rectangle is used for margin and page bounds, so the
                        // centre pixel (25,25) lies inside the drawn picture.
                        var args = new PrintPageEventArgs(g, bounds, bounds, new PageSettings());
                        Ui.Run(() => Ui.Call(form, "PrintDocument_PrintAllPage", form, args));
                        Assert.Equal(color.ToArgb(), page.GetPixel(25, 25).ToArgb());
                        Assert.Equal(more, args.HasMorePages);
                    }
                }

                Ui.Run(() => Ui.Call(form, "btnNext_Click", form, EventArgs.Empty));
                // With the first file deleted, going back must fail with the load-failure message.
                File.Delete(first);
                Ui.Run(() => Ui.Call(form, "btnPrev_Click", form, EventArgs.Empty));
                Assert.StartsWith("加载图像失败：", Ui.Messages[2]);
                // Right still reports the last page, which shows the failed load left the viewer
                // on page two.
                Key(form, "ShowPicForm_KeyDown", Keys.Right);
                Assert.Equal("已经是最后一页", Ui.Messages[3]);
            }
            finally
            {
                Close(form);
            }

            ShowPicForm one = OpenOne(MakePicture("one.png", 20, 20, Color.Red));
            try
            {
                Key(one, "ShowPicForm_KeyDown", Keys.Right);
                Key(one, "ShowPicForm_KeyDown", Keys.Left);
                // Ui.Messages is not reset between the two forms, so the one-picture viewer's
                // messages are entries 4 and 5.
                Assert.Equal(new[] { "已经是最后一页", "已经是第一页" }, Ui.Messages.GetRange(4, 2).ToArray());
            }
            finally
            {
                Close(one);
            }
        }

        /// <summary>
        /// Strokes drawn with the left button, undone with Ctrl+Z and Esc, redone with Ctrl+Y, and
        /// through the floating tool panel (colour, width, clear last, clear all);
        /// printing draws the picture and the strokes on the page; the buttons follow the
        /// course's print and save rights.
        /// </summary>
        [Fact]
        public void DrawUndoRedoAndPrint()
        {
            Ui.Reset();
            string path = MakePicture("draw.png", 100, 100, Color.Blue);
            ShowPicForm form = OpenOne(path);
            try
            {
                List<List<Point>> Lines() => Ui.Run(() => Ui.Get<List<List<Point>>>(form, "allLines"));
                // One horizontal stroke at height y: down at x=10, moves to 50 and 90, up at 90.
                void Stroke(int y)
                {
                    Mouse(form, "PictureBox1_MouseDown", 10, y);
                    Mouse(form, "PictureBox1_MouseMove", 50, y);
                    Mouse(form, "PictureBox1_MouseMove", 90, y);
                    Mouse(form, "PictureBox1_MouseUp", 90, y);
                }
                Stroke(20);
                Stroke(60);
                Assert.Equal(2, Lines().Count);
                // After two strokes, Ctrl+Z and Esc each remove one, leaving none; Ctrl+Y then
                // brings one back.
                Key(form, "PictureBox1_KeyDown", Keys.Control | Keys.Z);
                Key(form, "PictureBox1_KeyDown", Keys.Escape);
                Assert.Empty(Lines());
                Key(form, "PictureBox1_KeyDown", Keys.Control | Keys.Y);
                Assert.Single(Lines());

                // The floating tool panel: colour and width for the next stroke, clear last.
                Assert.True(Ui.Run(() => Ui.Get<Panel>(form, "_floatToolPanel").Visible));
                // The test expects colour index 1 to give Blue and width index 4 to give 5 for the
                // next stroke.
                Ui.Run(() => { Ui.Get<ComboBox>(form, "_colorComboBox").SelectedIndex = 1; Ui.Get<ComboBox>(form, "_penWidthComboBox").SelectedIndex = 4; });
                Stroke(80);
                Assert.Equal(Color.Blue, Ui.Run(() => Ui.Get<List<Color>>(form, "_lineColors").Last()));
                Assert.Equal(5, Ui.Run(() => Ui.Get<List<int>>(form, "_lineWidths").Last()));
                // Clearing the last stroke removes the y=80 stroke and leaves the redone one.
                Ui.Run(() => Ui.Get<Button>(form, "_btnUndoLast").PerformClick());
                Assert.Single(Lines());

                using (var page = new Bitmap(200, 200))
                using (var g = Graphics.FromImage(page))
                {
                    var bounds = new Rectangle(0, 0, 200, 200);
                    Ui.Run(() => Ui.Call(form, "PrintDocument_PrintPage", form, new PrintPageEventArgs(g, bounds, bounds, new PageSettings())));
                    // (150,150) is expected to show the blue picture, and (50,20), on the first
                    // stroke's row, the red stroke.
                    Assert.Equal(Color.Blue.ToArgb(), page.GetPixel(150, 150).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), page.GetPixel(50, 20).ToArgb());
                }

                // A unique file name is used, and the save dialog is answered with that path.
                string saved = Path.Combine(Path.GetTempPath(), "saved-" + Guid.NewGuid().ToString("N") + ".jpg");
                Ui.OnDialog = dialog => Ui.SaveAs(dialog, saved);
                Ui.Run(() => Ui.Call(form, "btnSave_Click", form, EventArgs.Empty));
                Assert.StartsWith("图像已成功保存到", Ui.Messages.Last());
                byte[] jpeg = File.ReadAllBytes(saved);
                // 0xFF 0xD8 is the JPEG start-of-image marker, so the saved file is a JPEG.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpeg[0], jpeg[1] });

                // The box still fits the picture (Zoom mode): a mark across its centre is saved
                // across the picture's centre.
                Size box = Ui.Run(() => Ui.Get<PictureBox>(form, "pictureBox1").ClientSize);
                // Colour index 0 and width index 9 give a wide stroke running 80 pixels across the
                // box centre.
                Ui.Run(() => { Ui.Get<ComboBox>(form, "_colorComboBox").SelectedIndex = 0; Ui.Get<ComboBox>(form, "_penWidthComboBox").SelectedIndex = 9; });
                Mouse(form, "PictureBox1_MouseDown", box.Width / 2 - 40, box.Height / 2);
                Mouse(form, "PictureBox1_MouseMove", box.Width / 2 + 40, box.Height / 2);
                Mouse(form, "PictureBox1_MouseUp", box.Width / 2 + 40, box.Height / 2);
                // With the .png extension the second save writes PNG, so the pixel check below is
                // not blurred by JPEG compression.
                saved = Path.ChangeExtension(saved, ".png");
                Ui.Run(() => Ui.Call(form, "btnSave_Click", form, EventArgs.Empty));
                using (var merged = new Bitmap(saved))
                {
                    // In the 100x100 blue picture, some pixel at x=53, y 48 to 51 must be strong
                    // red, which shows the mark was mapped from box coordinates to the picture
                    // centre.
                    Assert.Contains(Enumerable.Range(48, 4), y => merged.GetPixel(53, y).R > 200 && merged.GetPixel(53, y).B < 100);
                }

                Ui.Run(() => Ui.Get<Button>(form, "_btnClearAll").PerformClick());
                Assert.Empty(Lines());
            }
            finally
            {
                Close(form);
            }

            // Reopening the same file without print or save rights must hide both buttons.
            ShowPicForm locked = OpenOne(path, print: false, save: false);
            try
            {
                Assert.False(Ui.Run(() => Ui.Get<Button>(locked, "btnPrint").Visible || Ui.Get<Button>(locked, "btnSave").Visible));
            }
            finally
            {
                Close(locked);
            }
        }

        /// <summary>A picture that cannot be loaded: the code's message, and the viewer still opens.</summary>
        [Fact]
        public void UnreadablePictureShowsMessage()
        {
            Ui.Reset();
            string path = Path.Combine(Path.GetTempPath(), "broken.png");
            // A text file with a .png name cannot be loaded as a picture.
            File.WriteAllText(path, "not a picture");
            ShowPicForm form = OpenOne(path);
            try
            {
                // Exactly one message is expected, and the form still shows, with no image.
                Assert.Single(Ui.Messages);
                Assert.True(Ui.Run(() => form.Visible && Ui.Get<PictureBox>(form, "pictureBox1").Image == null));
            }
            finally
            {
                Close(form);
            }
        }
    }
}
