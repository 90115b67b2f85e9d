/*
 * Shows the given name and code, copies the code to the clipboard from the button, and renders a
 * non-empty URL as a 200×200 QR code centered in the picture box.
 */
using System;
using System.Windows.Forms;
using ZXing;
using Bee.Definition;

namespace CoursePlayer
{
    public partial class NormeroInfoForm : Form
    {
        public NormeroInfoForm(string normeroName, string normeroNum, string url)
        {
            InitializeComponent();

            lblNormeroName.Text = normeroName;
            lblNormeroNum.Text = normeroNum;

            // An empty URL leaves the picture box blank.
            if (url != "")
                ShowQRCode(url);
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(lblNormeroNum.Text);
            MessageBox.Show(GlobalResource.GetString("讲堂码已经复制到剪贴板！"));
        }

        private void ShowQRCode(string data)
        {
            var barcodeWriter = new BarcodeWriter();
            barcodeWriter.Format = BarcodeFormat.QR_CODE;
            barcodeWriter.Options = new ZXing.Common.EncodingOptions
            {
                Width = 200,
                Height = 200
            };

            var bitmap = barcodeWriter.Write(data);
            pictureBox1.Image = bitmap;
        }
    }
}
