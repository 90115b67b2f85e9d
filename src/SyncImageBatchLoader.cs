/*
 * Fills a panel with thumbnails of the given image files, one batch at a time and in list order.
 * In each batch the files are decoded in parallel into a slot array. Then the calling thread adds
 * one PictureBox per readable file while layout is suspended. Between batches it pumps the message
 * queue and may sleep, so the window can repaint while loading goes on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CoursePlayer
{
    /// <summary>
    /// 把一组图片按顺序同步加载为缩略图（200x200 的 PictureBox）放入 FlowLayoutPanel。
    /// 每批 batchSize 张，批与批之间刷新界面并停 delayBetweenBatches 毫秒；
    /// 每页 pageSize 张之间暂停布局；一批中最多 maxConcurrency 张同时解码。
    /// </summary>
    public class SyncImageBatchLoader
    {
        private readonly FlowLayoutPanel panel;
        private readonly EventHandler click;
        private readonly int batchSize;
        private readonly int delayBetweenBatches;
        private readonly int maxConcurrency;
        private readonly int pageSize;

        /// <summary>
        /// Out-of-range settings are clamped, not rejected: a batchSize of 0 becomes 1 so the loop
        /// still advances, and a negative delay becomes 0.
        /// </summary>
        public SyncImageBatchLoader(FlowLayoutPanel panel, EventHandler click, int batchSize = 10, int delayBetweenBatches = 0, int maxConcurrency = 4, int pageSize = 100)
        {
            this.panel = panel;
            this.click = click;
            this.batchSize = Math.Max(1, batchSize);
            this.delayBetweenBatches = Math.Max(0, delayBetweenBatches);
            this.maxConcurrency = Math.Max(1, maxConcurrency);
            this.pageSize = Math.Max(1, pageSize);
        }

        public void LoadImagesBatch(List<string> paths, bool enablePrint, bool enableSave)
        {
            for (int start = 0; start < paths.Count; start += batchSize)
            {
                // The last batch takes what is left: 25 paths with batchSize 10 give batches of
                // 10, 10 and 5.
                int count = Math.Min(batchSize, paths.Count - start);
                Image[] thumbnails = new Image[count];
                // Each parallel step writes only its own slot, so no lock is needed and the boxes
                // keep the order of paths. The call returns only when the whole batch is decoded.
                System.Threading.Tasks.Parallel.For(0, count, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = maxConcurrency },
                    i => thumbnails[i] = LoadThumbnail(paths[start + i]));

                panel.SuspendLayout();
                for (int i = 0; i < count; i++)
                {
                    // An unreadable file yields no box, so the panel may gain fewer boxes than
                    // there are paths.
                    if (thumbnails[i] == null)
                    {
                        continue;
                    }
                    PictureBox pictureBox = new PictureBox
                    {
                        BorderStyle = BorderStyle.FixedSingle,
                        Image = thumbnails[i],
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Width = 200,
                        Height = 200,
                        Tag = new PictureBoxExtraData { ImageFilePath = paths[start + i], EnablePrint = enablePrint, EnableSave = enableSave },
                    };
                    pictureBox.Click += click;
                    panel.Controls.Add(pictureBox);
                    // The count includes controls that were in the panel before the call: with
                    // pageSize 100 and 95 boxes already there, layout is released after the fifth
                    // new box.
                    if (panel.Controls.Count % pageSize == 0)
                    {
                        panel.ResumeLayout();
                        panel.SuspendLayout();
                    }
                }
                panel.ResumeLayout();

                // No repaint or pause follows the final batch.
                if (start + count < paths.Count)
                {
                    Application.DoEvents();
                    if (delayBetweenBatches > 0)
                    {
                        Thread.Sleep(delayBetweenBatches);
                    }
                }
            }
        }

        /// <summary>
        /// 读出一张缩略图（长边 400），文件不保持打开；读不了的文件返回 null。
        /// </summary>
        private static Image LoadThumbnail(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image image = Image.FromStream(stream))
                {
                    int width, height;
                    // The longer side becomes 400. An 800x600 image gives 400x300, and a square
                    // one takes the else branch and gives 400x400. Max(1) keeps a 4000x5 strip
                    // from rounding to a height of 0.
                    if (image.Width > image.Height)
                    {
                        width = 400;
                        height = Math.Max(1, (int)(image.Height * (400.0 / image.Width)));
                    }
                    else
                    {
                        height = 400;
                        width = Math.Max(1, (int)(image.Width * (400.0 / image.Height)));
                    }
                    return new Bitmap(image, width, height);
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or data that is not an image, becomes null
                // for the caller to skip.
                return null;
            }
        }
    }
}
