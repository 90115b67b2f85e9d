// Stand-in for Windows Media Player (AxWMPLib and WMPLib, a device and renderer), written from
// the callers in src/. It renders nothing: it reports the state that URL and Ctlcontrols put it
// in, and raises MediaError for a file that does not exist.
using System;
using System.IO;
using System.Windows.Forms;

namespace WMPLib
{
    public enum WMPPlayState
    {
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPaused = 2,
        wmppsPlaying = 3,
        wmppsReady = 10,
    }

    public interface IWMPControls
    {
        void play();
        void pause();
        void stop();
    }
}

namespace AxWMPLib
{
    using WMPLib;

    public class _WMPOCXEvents_DoubleClickEvent { public short nButton; }

    public class _WMPOCXEvents_MouseDownEvent
    {
        public _WMPOCXEvents_MouseDownEvent(short button) { nButton = button; }
        public short nButton;
    }

    public class _WMPOCXEvents_MediaErrorEvent
    {
        public _WMPOCXEvents_MediaErrorEvent(object mediaObject) { pMediaObject = mediaObject; }
        public object pMediaObject;
    }

    public delegate void _WMPOCXEvents_DoubleClickEventHandler(object sender, _WMPOCXEvents_DoubleClickEvent e);
    public delegate void _WMPOCXEvents_MouseDownEventHandler(object sender, _WMPOCXEvents_MouseDownEvent e);
    public delegate void _WMPOCXEvents_MediaErrorEventHandler(object sender, _WMPOCXEvents_MediaErrorEvent e);

    public class AxWindowsMediaPlayer : AxHost, IWMPControls
    {
        private string url = "";

        public AxWindowsMediaPlayer() : base("6bf52a52-394a-11d3-b153-00c04f79faa6") { }

        public event _WMPOCXEvents_DoubleClickEventHandler DoubleClickEvent;
        public event _WMPOCXEvents_MouseDownEventHandler MouseDownEvent;
        public event _WMPOCXEvents_MediaErrorEventHandler MediaError;

        public WMPPlayState playState { get; private set; } = WMPPlayState.wmppsUndefined;

        public IWMPControls Ctlcontrols => this;

        public string URL
        {
            get => url;
            set
            {
                url = value ?? "";
                playState = url == "" ? WMPPlayState.wmppsUndefined : WMPPlayState.wmppsReady;
                // Setting URL always starts playback here; Windows Media Player does so only while
                // settings.autoStart is true, which is its default.
                if (url != "") play();
            }
        }

        public void play()
        {
            if (url == "") return;
            if (!File.Exists(url) && !url.Contains("://"))
            {
                playState = WMPPlayState.wmppsStopped;
                MediaError?.Invoke(this, new _WMPOCXEvents_MediaErrorEvent(url));
                return;
            }
            playState = WMPPlayState.wmppsPlaying;
        }

        public void pause() { if (playState == WMPPlayState.wmppsPlaying) playState = WMPPlayState.wmppsPaused; }

        public void stop() { if (url != "") playState = WMPPlayState.wmppsStopped; }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            MouseDownEvent?.Invoke(this, new _WMPOCXEvents_MouseDownEvent(e.Button == MouseButtons.Left ? (short)1 : (short)2));
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            DoubleClickEvent?.Invoke(this, new _WMPOCXEvents_DoubleClickEvent());
        }

        // Mono's AxHost throws from both: the stand-in has no native window.
        protected override void CreateHandle() { }

        /// <summary>
        /// With an empty body, Visible never changes, because the base visible state is never set.
        /// </summary>
        protected override void SetVisibleCore(bool value) { }
    }
}
