// Stand-in for PdfiumViewer (a PDF renderer), written from the callers in src/. PageCount and
// PageSizes are read from the file through iTextSharp's PdfReader; Render gives a blank page
// bitmap of the asked size; PdfViewer is a plain control that holds the document.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using iTextSharp.text.pdf;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private PdfDocument(string path)
        {
            var reader = new PdfReader(path);
            try
            {
                var sizes = new List<SizeF>();
                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    var r = reader.GetPageSizeWithRotation(i);
                    sizes.Add(new SizeF(r.Width, r.Height));
                }
                PageSizes = sizes;
            }
            finally
            {
                reader.Close();
            }
        }

        public static PdfDocument Load(string path) => new PdfDocument(path);

        public static PdfDocument Load(IWin32Window owner, string path) => new PdfDocument(path);

        public int PageCount => PageSizes.Count;

        public IList<SizeF> PageSizes { get; }

        public bool IsDisposed { get; private set; }

        public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        {
            if (page < 0 || page >= PageCount) throw new ArgumentOutOfRangeException(nameof(page));
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            return bitmap;
        }

        public void Dispose() { IsDisposed = true; }
    }

    public class PdfViewer : UserControl
    {
        public PdfDocument Document { get; set; }

        public bool SaveButtonEnabled { get; private set; }

        public bool PrintButtonEnabled { get; private set; }

        public void RefreshButtonStatus(bool enableSave, bool enablePrint)
        {
            SaveButtonEnabled = enableSave;
            PrintButtonEnabled = enablePrint;
        }
    }
}
