/*
 * Shows a picture file in a resizable viewer where the user can scale it, draw freehand marks over
 * it, and print or save it. One constructor takes a single picture box; the other takes a flow
 * panel whose picture boxes carry file paths in their Tag, and from that list the arrow keys and
 * the prev/next buttons step through pictures. Zoom, reset, print and save each load the current
 * file again into originalImage, after ReleaseReloadedImage frees the previous copy, and ApplyZoom
 * shows a bitmap scaled from that copy. Marks are kept in three parallel lists (points, colours,
 * widths) plus an undo stack, and the paint handler, both print handlers and save all redraw them.
 * Switching pictures, zooming and resetting the size clear every mark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;


namespace CoursePlayer
{
    public partial class ShowPicForm : Form
    {
        /// <summary>
        /// In the single-picture constructor this ends up as the caller's box, whose Tag supplies
        /// the file path for print, zoom, reset and save. In the flow-panel constructor it is
        /// pictureBox1.
        /// </summary>
        private PictureBox _pictureBox;
        private FlowLayoutPanel _flowLayoutPanel;
        /// <summary>
        /// Position of the shown picture among the flow panel's controls. It stays -1 when no
        /// tagged box matches the file name. SwitchImage moves it by one and moves it back when the
        /// step fails.
        /// </summary>
        int _index = -1;
        /// <summary>
        /// Chooses where the file path is read from: true reads the flow panel control at _index,
        /// false reads _pictureBox.Tag.
        /// </summary>
        private bool _isFromFlowLayoutPanel;
        /// <summary>
        /// True while pictureBox1 is still in Zoom mode with its designer anchors. ApplyZoom clears
        /// it when it switches the box to Normal mode, and ShowPicForm_Resize repositions the box
        /// only after that. SwitchImage and reset set it back to true.
        /// </summary>
        private bool isFirstZoom = true;
        /// <summary>
        /// Multiplier applied to initialDisplaySize. The zoom buttons move it by zoomStep, and
        /// SwitchImage and reset put it back to 1.0.
        /// </summary>
        private float zoomFactor = 1.0f;
        /// <summary>
        /// Pictures loaded for the print-all job. They are disposed at the next print-all and when
        /// the form closes.
        /// </summary>
        private Image[] images;
        /// <summary>
        /// Index in images of the next page to print; it is set to 0 just before each print-all job
        /// starts.
        /// </summary>
        private int currentImageIndex = 0;
        /// <summary>
        /// Full-size picture that ApplyZoom scales from. After construction it is the very image on
        /// show; every zoom, reset, print or save replaces it with a fresh copy loaded from disk.
        /// </summary>
        private Image originalImage;   
        /// <summary>
        /// Picture size at zoom 1.0, fitted to the free area. It stays Empty until the Load handler
        /// runs, and ApplyZoom does nothing while it is Empty.
        /// </summary>
        private Size initialDisplaySize;
        /// <summary>
        /// Pixel size of the loaded file, used by reset to work out a fitting ratio; it is Empty
        /// when loading failed.
        /// </summary>
        private Size originalImageSize; 
        /// <summary>
        /// Points of the stroke being drawn, in pictureBox1 client coordinates.
        /// </summary>
        private List<Point> currentPoints = new List<Point>();
        /// <summary>
        /// Finished strokes. Index i here matches _lineColors[i] and _lineWidths[i], so all three
        /// lists must always be added to and removed from together.
        /// </summary>
        private List<List<Point>> allLines = new List<List<Point>>();
        /// <summary>
        /// Strokes removed by undo, each with its colour and width, kept for redo. Drawing any new
        /// stroke empties it.
        /// </summary>
        private Stack<Tuple<List<Point>, Color, int>> undoHistory = new Stack<Tuple<List<Point>, Color, int>>();
        private const float zoomStep = 0.1f;
        private bool isDrawing = false;
        /// <summary>
        /// Pen settings chosen in the float tool panel; new strokes copy them.
        /// </summary>
        private Color _currentPenColor = Color.Red;
        private int _currentPenWidth = 3;
        private List<Color> _lineColors = new List<Color>();
        private List<int> _lineWidths = new List<int>();
        /// <summary>
        /// Colour and width copied from the pen settings at mouse down and stored with the stroke
        /// at mouse up. The combo handlers also update them while a stroke is under way.
        /// </summary>
        private Color _currentDrawingColor = Color.Red;
        private int _currentDrawingWidth = 3;
        /// <summary>
        /// Opens one picture. The file is shown in pictureBox1, and the caller's picBox is kept so
        /// that its Tag can give the path again later.
        /// </summary>
        public ShowPicForm(string imageFileName, bool enablePrint, bool enableSave, PictureBox picBox)
        {
            InitializeComponent();
            InitFloatToolPanel();
            _isFromFlowLayoutPanel = false;
            // Any image already in the box is disposed before it is replaced.
            pictureBox1.Image?.Dispose();
            try
            {
                // If loading fails, the message is shown and construction goes on with no image,
                // so originalImageSize becomes Empty.
                pictureBox1.Image = Image.FromFile(imageFileName);
                pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            this._pictureBox = pictureBox1;
            // originalImage starts as the same object that is on show. ReleaseReloadedImage and
            // ApplyZoom compare by reference, so this object is not disposed while it is
            // displayed.
            this.originalImage = pictureBox1.Image;
            originalImageSize = pictureBox1.Image?.Size ?? Size.Empty;
            // KeyPreview lets ShowPicForm_KeyDown see the arrow keys before the focused control
            // does.
            this.KeyPreview = true; 
            this.KeyDown += ShowPicForm_KeyDown;
            pictureBox1.TabStop = true;
            // Zoom mode fits the picture inside the box at first; the first ApplyZoom switches it
            // to Normal.
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            zoomFactor = 1.0f;
            this.StartPosition = FormStartPosition.CenterScreen;
            // Overrides the earlier assignment, so print, zoom, reset and save read the path from
            // picBox.Tag cast to PictureBoxExtraData.
            this._pictureBox = picBox;
            // The fitted size is measured when the form loads. The float panel is hidden then,
            // since nothing has been drawn yet.
            this.Load += (s, e) =>
            {
                initialDisplaySize = GetZoomedImageSize(originalImage, pictureBox1);
                _floatToolPanel.Visible = false;
            };
            this.Text = GlobalResource.GetString("图片");
            // The arrow keys still reach SwitchImage here. With no flow panel, forward moves
            // _index from -1 to 0, finds no panel, moves it back to -1 and reports the last page;
            // backward goes to -2, moves back and reports the first page.
            btnPrev.Visible = false;
            btnNext.Visible = false;
            // Only vertical scrolling is used; AutoScrollMargin adds 10 pixels below the content.
            this.AutoScroll = true;  
            this.HorizontalScroll.Visible = false;  
            this.AutoScrollMargin = new Size(0, 10); 
            this.pictureBox1.TabStop = true;
            this.pictureBox1.Focus();
            // These mouse, paint and key handlers together give freehand drawing, undo and redo on
            // the picture.
            pictureBox1.MouseDown += PictureBox1_MouseDown;
            pictureBox1.MouseMove += PictureBox1_MouseMove;
            pictureBox1.MouseUp += PictureBox1_MouseUp;
            pictureBox1.Paint += PictureBox1_Paint;
            pictureBox1.KeyDown += PictureBox1_KeyDown;
            pictureBox1.MouseDoubleClick += PictureBox1_MouseDoubleClick;
            // The print and save buttons follow the caller's flags.
            this.btnPrint.Visible = enablePrint;
            this.btnSave.Visible = enableSave;
        }
        /// <summary>
        /// Opens a picture that belongs to a list held in a flow panel. The prev/next buttons stay
        /// visible so the user can step through that list.
        /// </summary>
        public ShowPicForm(string imageFileName, bool enablePrint, bool enableSave, FlowLayoutPanel flowLayoutPanel)
        {
            InitializeComponent();
            InitFloatToolPanel();
            _isFromFlowLayoutPanel = true;
            _flowLayoutPanel = flowLayoutPanel;
            pictureBox1.Image?.Dispose();
            try
            {
                pictureBox1.Image = Image.FromFile(imageFileName);
                pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            this.KeyPreview = true;
            this.KeyDown += ShowPicForm_KeyDown;
            pictureBox1.TabStop = true;
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            zoomFactor = 1.0f;
            this.StartPosition = FormStartPosition.CenterScreen;
            this._pictureBox = pictureBox1;
            // Finds the control whose Tag path exactly matches the file name. Its position among
            // all the panel's controls becomes _index, which stays -1 if nothing matches.
            foreach (Control c in _flowLayoutPanel.Controls)
            {
                var p = c as PictureBox;
                if (p != null)
                {
                    PictureBoxExtraData data = p.Tag as PictureBoxExtraData;
                    if (data != null && data.ImageFilePath == imageFileName)
                    {
                        _index = _flowLayoutPanel.Controls.IndexOf(p);
                        break;
                    }
                }
            }
            // As in the other constructor, originalImage starts as the image on show.
            originalImage = pictureBox1.Image;
            originalImageSize = pictureBox1.Image?.Size ?? Size.Empty;
            // The fitted size is measured when the form loads, and the float panel starts hidden.
            this.Load += (s, e) =>
            {
                initialDisplaySize = GetZoomedImageSize(originalImage, pictureBox1);
                _floatToolPanel.Visible = false;
            };
            this.AutoScroll = true;
            this.HorizontalScroll.Visible = false;
            this.AutoScrollMargin = new Size(0, 10);
            pictureBox1.MouseDown += PictureBox1_MouseDown;
            pictureBox1.MouseMove += PictureBox1_MouseMove;
            pictureBox1.MouseUp += PictureBox1_MouseUp;
            pictureBox1.Paint += PictureBox1_Paint;
            pictureBox1.KeyDown += PictureBox1_KeyDown;
            pictureBox1.MouseDoubleClick += PictureBox1_MouseDoubleClick;
            this.btnPrint.Visible = enablePrint;
            this.btnSave.Visible = enableSave;
        }
        /// <summary>
        /// Clicking gives the box focus, so its KeyDown handler receives Escape, Ctrl+Z and Ctrl+Y.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            pictureBox1.Focus();
        }
        /// <summary>
        /// Because KeyPreview is set, this runs before the focused control's handler: Right steps
        /// forward and Left steps back. SwitchImage clears the marks whenever it loads a new
        /// picture.
        /// </summary>
        private void ShowPicForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Right)
            {
                SwitchImage(true);
            }
            else if (e.KeyCode == Keys.Left)
            {
                SwitchImage(false);
            }
        }
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }      
        /// <summary>
        /// Frees, in this order, the last reloaded copy, the print-all pictures and the shown
        /// picture. ReleaseReloadedImage has to run first, because it compares against
        /// pictureBox1.Image, which is set to null afterwards.
        /// </summary>
        private void ShowPicForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            ReleaseReloadedImage();
            if (images != null) foreach (Image old in images) old.Dispose();
            if (pictureBox1.Image != null)
            {
                pictureBox1.Image.Dispose();
                pictureBox1.Image = null;
            }
        }
        /// <summary>
        /// Releases the copy that zoom, print or save last loaded into originalImage, unless it is
        /// the picture on show.
        /// </summary>
        private void ReleaseReloadedImage()
        {
            if (!object.ReferenceEquals(originalImage, pictureBox1.Image)) originalImage?.Dispose();
        }
        /// <summary>
        /// Steps back one picture and clears the marks.
        /// </summary>
        private void btnPrev_Click(object sender, EventArgs e)
        {
            SwitchImage(false);
            ClearAnnotations();
        }
        /// <summary>
        /// Steps forward one picture and clears the marks.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            SwitchImage(true);
            ClearAnnotations();
        }
        /// <summary>
        /// Moves _index by one and loads that control's file into pictureBox1, resetting zoom and
        /// clearing marks. A step out of range is undone and reported. For example, with 3 controls
        /// and _index 2, forward makes it 3, which is not below 3, so it goes back to 2 and the
        /// last-page message appears.
        /// </summary>
        private void SwitchImage(bool forward)
        {
            // The old image is kept so it can be disposed only after the new one is in place.
            var previousImage = pictureBox1.Image;
            bool hasNewImage = false;
            if (forward == false)
            {
                _index--;
                if (_index >= 0)
                {
                    // The control at the index is cast to PictureBox, and its Tag to
                    // PictureBoxExtraData.
                    var pb = (PictureBox)_flowLayoutPanel.Controls[_index];
                    PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                    zoomFactor = 1.0f;
                    isFirstZoom = true;
                    ClearAnnotations();
                    try
                    {
                        this.pictureBox1.Image = Image.FromFile(data.ImageFilePath);
                        // The fitted size is measured against pictureBox1's present client width,
                        // which reflects any earlier zoom.
                        initialDisplaySize = GetZoomedImageSize(pictureBox1.Image, pictureBox1);
                        originalImageSize = pictureBox1.Image.Size;
                    }
                    catch (Exception ex)
                    {
                        // A load failure moves the index back and returns before hasNewImage is
                        // set, so the picture still on show is not disposed.
                        _index++;
                        MessageBox.Show("加载图像失败：" + ex.Message);
                        return;
                    }
                    // Back in Zoom mode the box fits the new picture. Since isFirstZoom is true
                    // again, the next zoom goes through the switch to Normal mode once more.
                    pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
                    hasNewImage = true;
                }
                else
                {
                    // The index is moved back, so pressing again at the first picture keeps it at
                    // 0.
                    _index++;
                    MessageBox.Show(GlobalResource.GetString("已经是第一页"), GlobalResource.GetString("提示"));
                }
            }
            else
            {
                _index++;
                if (_flowLayoutPanel != null && _index < _flowLayoutPanel.Controls.Count)
                {
                    var pb = (PictureBox)_flowLayoutPanel.Controls[_index];
                    PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                    zoomFactor = 1.0f;
                    isFirstZoom = true;
                    ClearAnnotations();
                    try
                    {
                        this.pictureBox1.Image = Image.FromFile(data.ImageFilePath);
                        initialDisplaySize = GetZoomedImageSize(pictureBox1.Image, pictureBox1);
                        originalImageSize = pictureBox1.Image.Size;
                        hasNewImage = true;
                    }
                    catch (Exception ex)
                    {
                        _index--;
                        MessageBox.Show("加载图像失败：" + ex.Message);
                        return;
                    }
                    pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
                }
                else
                {
                    _index--;
                    MessageBox.Show(GlobalResource.GetString("已经是最后一页"), GlobalResource.GetString("提示"));
                }
            }
            // The replaced image is disposed only when a new one has loaded and the old one is not
            // originalImage. Otherwise it would be freed here and again by ReleaseReloadedImage.
            if (hasNewImage && previousImage != null && !object.ReferenceEquals(previousImage, originalImage))
            {
                previousImage.Dispose();
            }
        }
        /// <summary>
        /// Prints one page with zero margins on the printer chosen in the dialog. Print raises
        /// PrintDocument_PrintPage.
        /// </summary>
        private void btnPrint_Click(object sender, EventArgs e)
        {
            PrintDocument printDocument = new PrintDocument();
            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            printDocument.PrintPage += PrintDocument_PrintPage;
            PrintDialog printDialog = new PrintDialog { Document = printDocument };
            if (printDialog.ShowDialog() == DialogResult.OK)
            {
                printDocument.Print();
            }
        }
        /// <summary>
        /// Loads the file again instead of printing the on-screen bitmap, so the page gets the
        /// file's own pixels. The picture is stretched into MarginBounds, which with the zero
        /// margins set covers the whole printable page.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            ReleaseReloadedImage();
            if (_isFromFlowLayoutPanel)
            {
                var pb = (PictureBox)_flowLayoutPanel.Controls[_index];
                PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                originalImage = Image.FromFile(data.ImageFilePath); 
            }
            else
            {
                PictureBoxExtraData data = (PictureBoxExtraData)_pictureBox.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            e.Graphics.DrawImage(originalImage, e.MarginBounds, new Rectangle(0, 0, originalImage.Width, originalImage.Height), GraphicsUnit.Pixel);
            // Strokes are drawn again at their stored box coordinates, over the printed picture,
            // with plain pens.
            for (int i = 0; i < allLines.Count; i++)
            {
                var line = allLines[i];
                if (line.Count >= 2)
                {
                    using (Pen pen = new Pen(_lineColors[i], _lineWidths[i]))
                    {
                        e.Graphics.DrawLines(pen, line.ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// The designer hides this button. It loads every file of the flow panel, or the single
        /// file, into images before the dialog appears.
        /// </summary>
        private void btnPrintAll_Click(object sender, EventArgs e)
        {
            ReleaseReloadedImage();
            // The pictures of the previous print are released before they are loaded again.
            if (images != null) foreach (Image old in images) old.Dispose();
            if (_isFromFlowLayoutPanel)
            {
                images = new Image[_flowLayoutPanel.Controls.Count];
                for (int j = 0; j < _flowLayoutPanel.Controls.Count; j++)
                {
                    var pb = (PictureBox)_flowLayoutPanel.Controls[j];
                    PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                    // Each loaded picture also becomes originalImage, so after the loop
                    // originalImage is the last picture, which is also held in images.
                    originalImage = Image.FromFile(data.ImageFilePath);
                    images[j] = originalImage;
                }
            }
            else {
                PictureBoxExtraData data = (PictureBoxExtraData)_pictureBox.Tag;
                images = new Image[1];
                this.originalImage = Image.FromFile(data.ImageFilePath);
                images[0] = originalImage;
            }   
            PrintDocument printDocument = new PrintDocument();
            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0); 
            printDocument.PrintPage += PrintDocument_PrintAllPage;
            PrintDialog printDialog = new PrintDialog { Document = printDocument };
            if (printDialog.ShowDialog() == DialogResult.OK)
            {
                // The page counter is reset only after OK, right before printing, so each job
                // starts at the first picture.
                currentImageIndex = 0;
                printDocument.Print();
            }
        }
        /// <summary>
        /// Runs once per page and keeps printing while HasMorePages is true. With 3 images the
        /// calls print indexes 0, 1 and 2; after the third, currentImageIndex is 3 and printing
        /// stops. The same strokes appear on every page.
        /// </summary>
        private void PrintDocument_PrintAllPage(object sender, PrintPageEventArgs e)
        {
            if (currentImageIndex < images.Length)
            {
                var img = images[currentImageIndex];
                e.Graphics.DrawImage(img, e.MarginBounds, new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
                for (int i = 0; i < allLines.Count; i++)
                {
                    var line = allLines[i];
                    if (line.Count >= 2)
                    {
                        using (Pen pen = new Pen(_lineColors[i], _lineWidths[i]))
                        {
                            e.Graphics.DrawLines(pen, line.ToArray());
                        }
                    }
                }
                currentImageIndex++;
                e.HasMorePages = currentImageIndex < images.Length;
            }
            else
            {
                e.HasMorePages = false;
            }
        }
        /// <summary>
        /// Only forwards to the base class, which still raises FormClosing and so runs
        /// ShowPicForm_FormClosing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Loads the file again into originalImage on every click, then raises zoomFactor by 0.1
        /// while it is below 5.0, so the largest factor reached is about 5.
        /// </summary>
        private void btnZoomIn_Click(object sender, EventArgs e)
        {
            ReleaseReloadedImage();
            if (_isFromFlowLayoutPanel)
            {
                var pb = (PictureBox)_flowLayoutPanel.Controls[_index];
                PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            else
            {
                PictureBoxExtraData data = (PictureBoxExtraData)_pictureBox.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            if (originalImage != null && zoomFactor < 5.0f)
            {
                zoomFactor += zoomStep;
                // Marks are cleared because their coordinates belong to the previous size.
                ClearAnnotations();
                ApplyZoom();
            }
        }
        /// <summary>
        /// Loads the file again, then lowers zoomFactor by 0.1 while it is still above 0.1.
        /// </summary>
        private void btnZoomOut_Click(object sender, EventArgs e)
        {
            ReleaseReloadedImage();
            if (_isFromFlowLayoutPanel)
            {
                var pb = (PictureBox)_flowLayoutPanel.Controls[_index];
                PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            else
            {
                PictureBoxExtraData data = (PictureBoxExtraData)_pictureBox.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            if (originalImage != null && zoomFactor > zoomStep)
            {
                zoomFactor -= zoomStep;
                ClearAnnotations();
                ApplyZoom();
            }
        }
        /// <summary>
        /// Works out a new zoom-1.0 size for the current client area, leaving room for a vertical
        /// scroll bar and 20-pixel margins. With client 1112×746, toolbar 59, scroll bar 17 and a
        /// 2000×1000 file: height ratio 667/1000 = 0.667, width ratio 1075/2000 = 0.5375, so the
        /// result is 1075×537.
        /// </summary>
        private void btnResetSize_Click(object sender, EventArgs e)
        {
            ReleaseReloadedImage();
            if (_isFromFlowLayoutPanel)
            {
                var pb = (PictureBox)_flowLayoutPanel.Controls[_index];
                PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            else
            {
                PictureBoxExtraData data = (PictureBoxExtraData)_pictureBox.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            if (originalImage != null)
            {
                zoomFactor = 1.0f;
                isFirstZoom = true;
                int availableHeight = this.ClientSize.Height - panel1.Height - 20;
                float widthRatio = (float)(this.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 20) / originalImageSize.Width;
                float heightRatio = (float)availableHeight / originalImageSize.Height;
                float ratio = Math.Min(widthRatio, heightRatio);
                // The ratio never goes below 0.1, whatever the window size.
                ratio = Math.Max(ratio, zoomStep);
                int newWidth = (int)(originalImageSize.Width * ratio);
                int newHeight = (int)(originalImageSize.Height * ratio);
                initialDisplaySize = new Size(newWidth, newHeight);
                ApplyZoom();
                // These run after ApplyZoom and replace the scroll settings it made, so no scroll
                // bar shows until the next resize or zoom.
                this.AutoScroll = false;
                this.AutoScrollMinSize = Size.Empty; 
                ClearAnnotations();
            }
        }
        /// <summary>
        /// Acts only after a zoom has put the box in Normal mode. It centres the box horizontally,
        /// 10 pixels below the toolbar, without changing its size. Before that, the designer
        /// anchors resize the box instead.
        /// </summary>
        private void ShowPicForm_Resize(object sender, EventArgs e)
        {
            if (!isFirstZoom && originalImage != null)
            {
                int availableHeight = this.ClientSize.Height - panel1.Height;
                int imageLeftX = Math.Max(0, (this.ClientSize.Width - pictureBox1.Width) / 2);
                int imageTopY = panel1.Height + 10;
                pictureBox1.Location = new Point(imageLeftX, imageTopY);
                UpdateScrollVisibility(pictureBox1.Height, availableHeight, imageTopY);
            }
        }
        /// <summary>
        /// Resizes by building a pre-scaled bitmap rather than using Zoom mode. On the first call
        /// the box switches to Normal mode and a top-left anchor, so its pixels and the bitmap's
        /// pixels coincide from then on and the form's layout no longer resizes it.
        /// </summary>
        private void ApplyZoom()
        {
            // initialDisplaySize is Empty until the Load handler runs, and stays Empty when no
            // picture loaded, so clicks in those states change nothing.
            if (originalImage == null || initialDisplaySize.IsEmpty)
                return;
            if (isFirstZoom)
            {
                pictureBox1.SizeMode = PictureBoxSizeMode.Normal;
                pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                isFirstZoom = false;
                this.AutoScroll = false;
                this.AutoScrollMinSize = Size.Empty;
            }
            // The width is capped at client width minus 20, and the height shrinks with it so the
            // picture keeps its proportions. Any overflow is therefore vertical and handled by
            // scrolling, which is why the horizontal bar is kept hidden.
            int targetWidth = (int)(initialDisplaySize.Width * zoomFactor);
            int maxAvailableWidth = this.ClientSize.Width - 20;
            int targetHeight = (int)(initialDisplaySize.Height * zoomFactor);
            // For example, an 800×600 fitted size at zoom 1.5 gives 1200×900. If the client is
            // 1112 wide, the cap is 1092, so the height becomes 900·1092/1200 = 819. The long cast
            // keeps the product from overflowing int.
            if (targetWidth > maxAvailableWidth) targetHeight = (int)((long)targetHeight * maxAvailableWidth / targetWidth);
            targetWidth = Math.Min(targetWidth, maxAvailableWidth);
            // Both sides are at least 1 pixel, since a bitmap cannot have a zero size.
            targetWidth = Math.Max(1, targetWidth);
            targetHeight = Math.Max(1, targetHeight);
            // The scaled copy is cloned into a new bitmap that the box owns, and the temporary one
            // is freed.
            using (var tempBitmap = new Bitmap(originalImage, new Size(targetWidth, targetHeight)))
            {
                if (pictureBox1.Image != null && !object.ReferenceEquals(pictureBox1.Image, originalImage))
                {
                    pictureBox1.Image.Dispose();
                }
                pictureBox1.Image = new Bitmap(tempBitmap);
            }
            int availableHeight = this.ClientSize.Height - panel1.Height;
            // The box is centred horizontally, never left of 0, and kept 10 pixels below the
            // toolbar.
            int imageLeftX = Math.Max(0, (this.ClientSize.Width - targetWidth) / 2);
            int imageTopY = panel1.Height + 10;
            pictureBox1.Location = new Point(imageLeftX, imageTopY);
            pictureBox1.Size = new Size(targetWidth, targetHeight);
            UpdateScrollVisibility(targetHeight, availableHeight, imageTopY);
            if (!isFirstZoom)
            {
                UpdateScrollVisibility(targetHeight, availableHeight, imageTopY);
            }
        }
        /// <summary>
        /// The scroll range covers the box bottom plus 30 pixels, and is exactly as wide as the
        /// client so there is no horizontal range. For example, top 69 and height 819 give bottom
        /// 918, which is above 746, so the minimum size is client width × 918.
        /// </summary>
        private void UpdateScrollVisibility(int imageHeight, int availableHeight, int imageTopY)
        {
            int imageBottomY = imageTopY + imageHeight + 30;
            bool needVertical = imageBottomY > this.ClientSize.Height;
            this.AutoScroll = needVertical;
            this.AutoScrollMinSize = needVertical ? new Size(this.ClientSize.Width, imageBottomY) : Size.Empty;
            this.HorizontalScroll.Visible = false;
        }
        /// <summary>
        /// Fits the image into the box's width and the client height below the toolbar, and
        /// enlarges small images too. For a 1088-wide box, client height 746, toolbar 59 and a
        /// 2000×1000 image: ratios 0.544 and 0.687, so 0.544 gives 1088×544.
        /// </summary>
        private Size GetZoomedImageSize(Image image, PictureBox pb)
        {
            if (image == null || pb == null) return Size.Empty;
            int availableHeight = this.ClientSize.Height - panel1.Height;
            float widthRatio = (float)pb.ClientSize.Width / image.Width;
            float heightRatio = (float)availableHeight / image.Height;
            float ratio = Math.Min(widthRatio, heightRatio);
            int width = (int)(image.Width * ratio);
            int height = (int)(image.Height * ratio);
            return new Size(width, height);
        }
        private void PictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            // The first left press after a double-click is swallowed and only clears the flag.
            if (isDoubleClick)
            {
                isDoubleClick = false;
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                isDrawing = true;
                currentPoints.Clear();
                currentPoints.Add(e.Location);
                // The current pen settings are fixed for this stroke.
                _currentDrawingColor = _currentPenColor;
                _currentDrawingWidth = _currentPenWidth;
                pictureBox1.Invalidate();
                // The tool panel appears as soon as a stroke starts.
                UpdateFloatToolPanelVisibility();
            }
        }
        private void PictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDrawing)
            {
                // Every move event adds a point, so how dense the points are follows the mouse
                // event rate.
                currentPoints.Add(e.Location);
                pictureBox1.Invalidate();
                UpdateFloatToolPanelVisibility();
            }
        }
        private void PictureBox1_MouseUp(object sender, MouseEventArgs e)
        {
            if (isDrawing)
            {
                isDrawing = false;
                // A press with no movement gives one point and is not stored. A stored stroke
                // empties the redo stack.
                if (currentPoints.Count >= 2)
                {
                    // The points are copied, because currentPoints is cleared and reused for the
                    // next stroke.
                    allLines.Add(new List<Point>(currentPoints));
                    _lineColors.Add(_currentDrawingColor);
                    _lineWidths.Add(_currentDrawingWidth);
                    undoHistory.Clear();
                }
                pictureBox1.Invalidate();
                UpdateFloatToolPanelVisibility();
            }
        }
        private bool isDoubleClick = false;

        /// <summary>
        /// A left double-click removes the last finished stroke and drops the points the second
        /// press began.
        /// </summary>
        private void PictureBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isDoubleClick = true;
                UndoLastAnnotation();
                isDrawing = false;
                currentPoints.Clear();
                UpdateFloatToolPanelVisibility();
            }
        }
        /// <summary>
        /// Draws over the image the box has already painted: finished strokes first, then the
        /// stroke in progress, all in box client coordinates with round caps and joins.
        /// </summary>
        private void PictureBox1_Paint(object sender, PaintEventArgs e)
        {
            for (int i = 0; i < allLines.Count; i++)
            {
                var line = allLines[i];
                if (line.Count >= 2)
                {
                    using (Pen pen = new Pen(_lineColors[i], _lineWidths[i]))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        pen.LineJoin = LineJoin.Round;
                        e.Graphics.DrawLines(pen, line.ToArray());
                    }
                }
            }
            if (currentPoints.Count >= 2)
            {
                using (Pen pen = new Pen(_currentDrawingColor, _currentDrawingWidth))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    e.Graphics.DrawLines(pen, currentPoints.ToArray());
                }
            }
        }
        /// <summary>
        /// Also empties the undo stack, so strokes cleared here cannot be redone.
        /// </summary>
        private void ClearAnnotations()
        {
            currentPoints.Clear();
            allLines.Clear();
            _lineColors.Clear();
            _lineWidths.Clear();
            undoHistory.Clear();
            isDoubleClick = false;
            RefreshPictureBox();
            UpdateFloatToolPanelVisibility();
        }
        /// <summary>
        /// Moves the last stroke, with its colour and width, onto the undo stack. With no strokes
        /// it only cancels a stroke in progress and repaints.
        /// </summary>
        private void UndoLastAnnotation()
        {
            isDrawing = false;
            isDoubleClick = false;
            currentPoints.Clear();
            if (allLines.Count > 0)
            {
                var lastLine = allLines[allLines.Count - 1];
                var lastColor = _lineColors[_lineColors.Count - 1];
                var lastWidth = _lineWidths[_lineWidths.Count - 1];
                undoHistory.Push(Tuple.Create(lastLine, lastColor, lastWidth));
                allLines.RemoveAt(allLines.Count - 1);
                _lineColors.RemoveAt(_lineColors.Count - 1);
                _lineWidths.RemoveAt(_lineWidths.Count - 1);
            }
            RefreshPictureBox();
            UpdateFloatToolPanelVisibility();
        }
        /// <summary>
        /// Takes back the most recently undone stroke. Because any new stroke empties the stack,
        /// redo works only straight after undo.
        /// </summary>
        private void RedoLastAnnotation()
        {
            if (undoHistory.Count > 0)
            {
                var redoData = undoHistory.Pop();
                allLines.Add(redoData.Item1);
                _lineColors.Add(redoData.Item2);
                _lineWidths.Add(redoData.Item3);
                isDoubleClick = false;
                RefreshPictureBox(); 
                UpdateFloatToolPanelVisibility();
            }
        }
        /// <summary>
        /// Forces an immediate repaint instead of waiting for the message loop.
        /// </summary>
        private void RefreshPictureBox()
        {
            pictureBox1.Invalidate();
            pictureBox1.Update();
            pictureBox1.Refresh();
        }
        /// <summary>
        /// Runs only while the box has focus: Escape and Ctrl+Z undo, Ctrl+Y redoes.
        /// SuppressKeyPress stops the key from being handled further.
        /// </summary>
        private void PictureBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                UndoLastAnnotation();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.Z)
            {
                UndoLastAnnotation();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.Y)
            {
                RedoLastAnnotation();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
        private Panel _floatToolPanel;
        private ComboBox _colorComboBox;
        private ComboBox _penWidthComboBox;
        private Button _btnUndoLast;
        private Button _btnClearAll;
        /// <summary>
        /// Builds the floating drawing tools in code. It must run after InitializeComponent because
        /// it reads panel1.Height to place the panel just below the toolbar.
        /// </summary>
        private void InitFloatToolPanel()
        {
            _floatToolPanel = new Panel
            {
                Size = new Size(122, 152),
                BackColor = Color.FromArgb(230, 240, 250),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Parent = this,
                Location = new Point(10, this.panel1.Height + 10),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
            };
            _colorComboBox = new ComboBox
            {
                Size = new Size(100, 25),
                Location = new Point(10, 10),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _colorComboBox.Items.AddRange(new object[] {
        new ComboColorItem(GlobalResource.GetString("红色"), Color.Red),
        new ComboColorItem(GlobalResource.GetString("蓝色"), Color.Blue),
        new ComboColorItem(GlobalResource.GetString("绿色"), Color.Green),
        new ComboColorItem(GlobalResource.GetString("黑色"), Color.Black),
        new ComboColorItem(GlobalResource.GetString("黄色"), Color.Yellow),
        new ComboColorItem(GlobalResource.GetString("紫色"), Color.Purple)
    });
            _colorComboBox.DisplayMember = "ColorName";
            _colorComboBox.ValueMember = "ColorValue";
            // Index 0 (red) matches the initial _currentPenColor. It is set before the handler is
            // attached, so setting it changes nothing else.
            _colorComboBox.SelectedIndex = 0;
            _colorComboBox.SelectedIndexChanged += (s, e) =>
            {
                var selected = (ComboColorItem)_colorComboBox.SelectedItem;
                _currentPenColor = selected.ColorValue;
                if (isDrawing)
                {
                    _currentDrawingColor = _currentPenColor;
                }
            };
            _penWidthComboBox = new ComboBox
            {
                Size = new Size(100, 25),
                Location = new Point(10, 45),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Labels read as the number, a space and a localized suffix; the width handler reads
            // the number back. In English, the label for 1 loses its trailing "s".
            for (int i = 1; i <= 10; i++)
            {
                string suffix = GlobalResource.GetString("像素");
                string item = $"{i} " + suffix;
                if (i == 1 && GlobalResource.GetLanguage() == "English" && item.EndsWith("s"))
                {
                    item = item.Substring(0, item.Length - 1);
                }
                _penWidthComboBox.Items.Add(item);
            }
            // Index 2 is the label for 3, matching the initial _currentPenWidth. As with the
            // colours, it is set before the handler exists.
            _penWidthComboBox.SelectedIndex = 2; 
            _penWidthComboBox.SelectedIndexChanged += (s, e) =>
            {
                // For example, "5 pixels" splits into "5" and "pixels", giving width 5.
                string selected = _penWidthComboBox.SelectedItem.ToString();
                string[] parts = selected.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && int.TryParse(parts[0], out int width))
                {
                    _currentPenWidth = width;
                    if (isDrawing)
                    {
                        _currentDrawingWidth = _currentPenWidth;
                    }
                }
            };
            _btnUndoLast = new Button
            {
                Text = GlobalResource.GetString("清除最后一笔"),
                BackColor = Color.FromArgb(224, 224, 224),
                Size = new Size(100, 25),
                Location = new Point(10, 80),
                FlatStyle = FlatStyle.Flat
            };
            _btnUndoLast.Click += (s, e) => UndoLastAnnotation();
            this._btnClearAll = new Button
            {
                Text = GlobalResource.GetString("清除全部"),
                BackColor = Color.FromArgb(224, 224, 224),
                Size = new Size(100, 25),
                Location = new Point(10, 115),
                FlatStyle = FlatStyle.Flat
            };
            this._btnClearAll.Click += (s, e) =>
            {
                ClearAnnotations();
            };
            _floatToolPanel.Controls.Add(_colorComboBox);
            _floatToolPanel.Controls.Add(_penWidthComboBox);
            _floatToolPanel.Controls.Add(_btnUndoLast);
            _floatToolPanel.Controls.Add(_btnClearAll);
            this.Controls.Add(_floatToolPanel);
            _floatToolPanel.BringToFront();
        }
        /// <summary>
        /// The panel shows while a stroke is in progress or any stroke can be undone or redone.
        /// BringToFront keeps it above pictureBox1, which it overlaps.
        /// </summary>
        private void UpdateFloatToolPanelVisibility()
        {
            bool shouldShow = isDrawing || currentPoints.Count > 0 || allLines.Count > 0 || undoHistory.Count > 0;
            _floatToolPanel.Visible = shouldShow;
            if (shouldShow)
            {
                _floatToolPanel.BringToFront();
            }
        }
        /// <summary>
        /// DisplayMember and ValueMember name these two properties, so renaming them changes what
        /// the colour list shows.
        /// </summary>
        private class ComboColorItem
        {
            public string ColorName { get; set; }
            public Color ColorValue { get; set; }
            public ComboColorItem(string name, Color color)
            {
                ColorName = name;
                ColorValue = color;
            }
        }
        /// <summary>
        /// Loads the file again into originalImage, then saves the displayed image with the strokes
        /// drawn on it, in the format chosen by the file extension.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            ReleaseReloadedImage();
            if (_isFromFlowLayoutPanel)
            {
                var pb = (PictureBox)_flowLayoutPanel.Controls[_index];
                PictureBoxExtraData data = (PictureBoxExtraData)pb.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            else
            {
                PictureBoxExtraData data = (PictureBoxExtraData)_pictureBox.Tag;
                originalImage = Image.FromFile(data.ImageFilePath);
            }
            if (originalImage == null)
                return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = GlobalResource.GetString("保存图像");
                dlg.FileName = "image";
                dlg.Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg";
                dlg.FilterIndex = 1;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string savePath = dlg.FileName;
                    // Any extension other than .jpg, compared case-insensitively, gets PNG data.
                    ImageFormat format = Path.GetExtension(savePath).ToLower() == ".jpg"
                        ? ImageFormat.Jpeg
                        : ImageFormat.Png;
                    // The merged bitmap is the size of the displayed image at its current zoom.
                    // Marks are captured in box pixels; while the box is still in Zoom mode they
                    // are mapped from the fitted, centred picture onto the image pixels.
                    Bitmap mergedBitmap = new Bitmap(pictureBox1.Image.Width, pictureBox1.Image.Height);
                    using (Graphics g = Graphics.FromImage(mergedBitmap))
                    {
                        g.DrawImage(pictureBox1.Image, 0, 0);
                        if (pictureBox1.SizeMode == PictureBoxSizeMode.Zoom)
                        {
                            // For a 1088×664 box and a 2000×1000 image: scale is 0.544 and the
                            // vertical offset is (664-544)/2 = 60. The box point (544, 332) moves
                            // to (544, 272), then scales to (1000, 500), the image centre. Pen
                            // widths grow by the same 1/scale.
                            float scale = Math.Min((float)pictureBox1.ClientSize.Width / mergedBitmap.Width, (float)pictureBox1.ClientSize.Height / mergedBitmap.Height);
                            g.ScaleTransform(1 / scale, 1 / scale);
                            g.TranslateTransform(-(pictureBox1.ClientSize.Width - mergedBitmap.Width * scale) / 2, -(pictureBox1.ClientSize.Height - mergedBitmap.Height * scale) / 2);
                        }
                        for (int i = 0; i < allLines.Count; i++)
                        {
                            var line = allLines[i];
                            if (line.Count >= 2)
                            {
                                using (Pen pen = new Pen(_lineColors[i], _lineWidths[i]))
                                {
                                    pen.StartCap = LineCap.Round;
                                    pen.EndCap = LineCap.Round;
                                    pen.LineJoin = LineJoin.Round;
                                    g.DrawLines(pen, line.ToArray());
                                }
                            }
                        }
                    }
                    try
                    {
                        // The success message shows only if saving did not throw. A memory error
                        // gets its own message, and the bitmap is freed in every case.
                        mergedBitmap.Save(savePath, format);
                        MessageBox.Show(GlobalResource.GetString("图像已成功保存到")+":\n" + savePath,
                            GlobalResource.GetString("保存成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (OutOfMemoryException ex)
                    {
                        MessageBox.Show(GlobalResource.GetString("保存失败：内存不足，可能是图像过大。") + "\n" + ex.Message,
                                        GlobalResource.GetString("保存失败"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(GlobalResource.GetString("保存图像时发生错误")+":\n" + ex.Message,
                                        GlobalResource.GetString("保存失败"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        mergedBitmap.Dispose();
                        System.GC.Collect();
                        System.GC.WaitForPendingFinalizers();
                    }
                }
            }
        }
    }
}
