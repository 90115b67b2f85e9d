/*
 * Checks that the main form, opened as after a sign-in, is visible and holds its tab pages, tree
 * views, PDF viewer, embedded browser and image list. Each control is looked up by name with
 * Ui.Get inside one Ui.Run callback, and the form is closed in a finally block.
 */
using System.Windows.Forms;
using PdfiumViewer;
using Xunit;

namespace CoursePlayer.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// MainForm as Program opens it after a sign-in: its window, three tabs, trees and viewers.
        /// </summary>
        [Fact]
        public void MainFormOpensAfterSignIn()
        {
            Ui.Reset();
            MainForm form = Session.OpenMainForm();
            try
            {
                Ui.Run(() =>
                {
                    Assert.True(form.Visible);
                    TabControl tabs = Ui.Get<TabControl>(form, "tabControl1");
                    Assert.Contains(Ui.Get<TabPage>(form, "tabPage1"), tabs.TabPages.Cast());
                    Assert.Contains(Ui.Get<TabPage>(form, "tabPage2"), tabs.TabPages.Cast());
                    Assert.NotNull(Ui.Get<TreeView>(form, "treeView1"));
                    Assert.NotNull(Ui.Get<TreeView>(form, "treeView2"));
                    Assert.NotNull(Ui.Get<TreeView>(form, "treeView2_P3"));
                    Assert.NotNull(Ui.Get<PdfViewer>(form, "pdfViewer1"));
                    // The control named webBrowser1 has to hold a Chromium browser as its first
                    // child, or the test fails.
                    Assert.IsType<CefSharp.WinForms.ChromiumWebBrowser>(Ui.Get<WebBrowser>(form, "webBrowser1").Controls[0]);
                    Assert.Equal(15, Ui.Get<ImageList>(form, "imageList1").Images.Count);
                });
            }
            finally
            {

                // Because this is in finally, the form is closed even when an assertion above
                // throws.
                Session.Close(form);
            }
        }
    }
}
