/*
 * Shows a short status toast centred near the bottom of the app's active window, then fades it out
 * and closes it. Each ShowMessage call sets the text, icon and colour, shows the window if it is
 * hidden, moves it to the current host position, restarts a single 1.8-second timer and plays a
 * fade-in with a short rise. When the timer ticks, a 220 ms fade-out starts. A version counter
 * shared by ShowMessage and the fade's Completed handler stops a newer message from being closed
 * by an older fade. The Win32 extended styles and DWM frame settings are applied once, when the
 * window handle is created.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ralneVel.Client.Views.Dialogs
{
    // 轻量状态提示：悬浮在主窗口底部、水平居中，短暂停留后淡出。
    //
    // ToastWindow 是独立的 Window，主窗口移动、缩放时它不会跟着走，
    // 所以每次 ShowMessage 都要重新量位置。
    //
    // HWND 建好后再挂 WS_EX_NOACTIVATE / WS_EX_TRANSPARENT / WS_EX_TOOLWINDOW：
    // 不抢焦点、鼠标穿透、不进 Alt+Tab。
    public partial class ToastWindow : Window
    {
        // 两种图标圆圈的底色各自冻结后共用，不必每次弹提示都 new 一个 Brush。
        private static readonly Brush OkBubbleBrush = Frozen(Color.FromRgb(0x12, 0xB3, 0x9B));
        private static readonly Brush ErrorBubbleBrush = Frozen(Color.FromRgb(0xE5, 0x48, 0x4D));

        private readonly DispatcherTimer _hideTimer;
        /// <summary>
        /// Created on the first ShowMessage and then reused, so each later call restarts the same
        /// transform instead of stacking new ones.
        /// </summary>
        private TranslateTransform _rise;

        // 每次 ShowMessage 把版本号加一；淡出结束时版本号没变，才真的关窗口。
        private int _version;

        /// <summary>
        /// The window starts fully transparent. The timer is built and its Tick handler attached
        /// only once here, so later ShowMessage calls only stop and start it.
        /// </summary>
        public ToastWindow()
        {
            InitializeComponent();
            Opacity = 0;
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            _hideTimer.Tick += HideTimer_Tick;
        }

        // error=true 用红底叉号，否则是绿底勾号。
        public void ShowMessage(string text, bool error)
        {
            // A null text shows as an empty line.
            MessageText.Text = text ?? "";
            // FindResource throws when the key is missing, so both geometry keys must exist in
            // reachable resources.
            ToastIcon.Data = (Geometry)FindResource(error ? "Geo.Close" : "Geo.Check");
            IconBubble.Background = error ? ErrorBubbleBrush : OkBubbleBrush;

            if (!IsVisible)
            {
                Opacity = 0;           // 先透明再显示，由下面的动画淡入
                Show();
            }

            // Forces a layout pass so that ActualWidth and ActualHeight match the new text before
            // PlaceOnHost centres the window with them.
            UpdateLayout();
            PlaceOnHost();

            // A fade-out that is already running captured the old number, so this increment makes
            // its Completed handler skip Close.
            _version++;
            _hideTimer.Stop();         // 重新计时：连续弹出时从最后一次起再等满
            _hideTimer.Start();        //   1.8 秒。

            if (_rise == null)
            {
                _rise = new TranslateTransform(0, 6);
                Box.RenderTransform = _rise;
            }

            // 不透明度淡入，同时内容从下方 6px 上浮到位。
            BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(130)));

            // The rise always restarts from 6, so a repeated message visibly rises again. The
            // opacity animation has only a To value, so it starts from the current opacity, even
            // partway through a fade-out.
            _rise.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(160))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            // Stopping here makes each timer start produce exactly one fade-out.
            _hideTimer.Stop();
            int version = _version;

            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            // 淡出的 220ms 里可能又弹了新消息，这时不能关窗口。
            fade.Completed += (s, args) =>
            {
                // For example, the tick captures version 3; a message shown 100 ms later makes it
                // 4, so the fade completes without closing the window.
                if (version == _version) Close();
            };
            BeginAnimation(OpacityProperty, fade);
        }

        // 放在宿主窗口底部正中：宿主高于 520 时下边沿离宿主底边 92，否则 20；
        // 找不到宿主就用工作区。
        private void PlaceOnHost()
        {
            // Example: a host at (100, 50), 1000 by 700, and a toast 300 by 40 is taller than 520,
            // so the gap is 92, left = 100 + 350 = 450 and top = 50 + 700 - 40 - 92 = 618.
            Window host = FindHostWindow();
            Rect area = host != null
                ? new Rect(host.Left, host.Top, host.ActualWidth, host.ActualHeight)
                : SystemParameters.WorkArea;
            double bottomGap = area.Height > 520 ? 92 : 20;

            double left = area.Left + (area.Width - ActualWidth) / 2;
            double top = area.Top + area.Height - ActualHeight - bottomGap;

            // 不让提示跑出工作区的上边和左边。
            Rect wa = SystemParameters.WorkArea;
            // Keeps an 8-unit margin from the work area's top and left edges.
            if (top < wa.Top + 8) top = wa.Top + 8;
            if (left < wa.Left + 8) left = wa.Left + 8;

            Left = left;
            Top = top;
        }

        /// <summary>
        /// Skips toasts, hidden windows and minimized windows. Returns the last active window
        /// found, otherwise the first eligible window in Application.Windows order, otherwise null.
        /// </summary>
        private static Window FindHostWindow()
        {
            Application app = Application.Current;
            if (app == null) return null;

            Window candidate = null, any = null;
            foreach (Window w in app.Windows)
            {
                if (w == null || w is ToastWindow) continue;
                if (!w.IsVisible || w.WindowState == WindowState.Minimized) continue;
                if (w.IsActive) candidate = w;
                if (any == null) any = w;
            }
            return candidate ?? any;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The handle first exists at OnSourceInitialized, so this is the earliest point where
            // the styles can be changed.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;

            // Read-modify-write, so the extended styles WPF already set are kept and only these
            // three bits are added.
            int style = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE,
                style | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);

            SuppressSystemFrame(handle);
        }

        // Windows 11 会给无边框窗口加系统圆角和描边，和药丸自己画的圆角对不上，
        // 这里把两者关掉。
        private static void SuppressSystemFrame(IntPtr handle)
        {
            int corner = DWMWCP_DONOTROUND;          // 药丸自己画，系统圆角扫掉
            DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE,
                ref corner, sizeof(int));

            int none = DWMWA_COLOR_NONE;             // 描边直接扫掉
            DwmSetWindowAttribute(handle, DWMWA_BORDER_COLOR,
                ref none, sizeof(int));
        }

        /// <summary>
        /// A frozen brush cannot be modified, which lets one static instance be shared by every
        /// toast.
        /// </summary>
        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        // ---------- Win32 ----------

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;   // 鼠标直接穿过它点底下的按钮
        private const int WS_EX_NOACTIVATE = 0x08000000;    // 永不抢键盘焦点
        private const int WS_EX_TOOLWINDOW = 0x00000080;    // 不进 Alt+Tab 列表

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// The HRESULT from both DwmSetWindowAttribute calls is ignored, so a failure leaves the
        /// system frame as it is.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWCP_DONOTROUND = 1;
        /// <summary>
        /// unchecked is needed because the hex literal is above int.MaxValue.
        /// </summary>
        private const int DWMWA_COLOR_NONE = unchecked((int)0xFFFFFFFE);
    }
}
