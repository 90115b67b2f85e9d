// Stand-in for CefSharp and CefSharp.WinForms (the Chromium browser, a renderer), written from
// the callers in src/: a plain control that keeps its address and history and raises the
// browser events on Load, Back and Forward. It renders nothing.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp
{
    public interface IWebBrowser { string Address { get; } }

    public interface IBrowser { }

    public interface IFrame { bool IsMain { get; } }

    public interface IBeforeDownloadCallback : IDisposable { }

    public interface IDownloadItemCallback : IDisposable { }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
        public string OriginalUrl { get; set; }
        public bool IsInProgress { get; set; }
        public bool IsComplete { get; set; }
        public int PercentComplete { get; set; }
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(string address) { Address = address; }
        public string Address { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading) { IsLoading = isLoading; }
        public bool IsLoading { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        private class MainFrame : IFrame { public bool IsMain => true; }
        public FrameLoadEndEventArgs(string url) { Url = url; }
        /// <summary>
        /// Every FrameLoadEnd here reports the main frame; CefSharp raises it for each frame,
        /// sub-frames included, with IsMain false for those.
        /// </summary>
        public IFrame Frame { get; } = new MainFrame();
        public string Url { get; }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly List<string> history = new List<string>();
        private int index = -1;

        public ChromiumWebBrowser(string address = "") { if (!string.IsNullOrEmpty(address)) Load(address); }

        public string Address => index < 0 ? "" : history[index];
        public IDownloadHandler DownloadHandler { get; set; }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public void Load(string url)
        {
            history.RemoveRange(index + 1, history.Count - index - 1);
            history.Add(url);
            Navigate(history.Count - 1);
        }

        public void Back() { if (index > 0) Navigate(index - 1); }

        public void Forward() { if (index < history.Count - 1) Navigate(index + 1); }

        // The address changes at once; the load events follow later, as a browser's do.
        private void Navigate(int to)
        {
            index = to;
            string address = Address;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            AddressChanged?.Invoke(this, new AddressChangedEventArgs(address));
            SendOrPostCallback loaded = _ =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(address));
            };
            // Here the load-end events run on the caller's UI context, or at once when there is
            // none; CefSharp raises them on its own thread, not the WinForms UI thread.
            if (SynchronizationContext.Current != null) SynchronizationContext.Current.Post(loaded, null);
            else loaded(null);
        }
    }
}
