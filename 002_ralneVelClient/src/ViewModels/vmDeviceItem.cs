/*
 * Immutable view model for one row of the device list. The constructor fixes the text, kind,
 * online state and three authorization flags, and every other property is computed from those on
 * each read. Online drives opacity, colors and whether the row can be deleted. Bound, Pending and
 * Denied each come with their own label, tip and brushes for text, border and background. Nothing
 * raises change notifications, so a changed device needs a new item.
 */
using System.Windows;
using System.Windows.Media;

namespace ralneVel.Client.ViewModels
{
    /// <summary>
    /// 已连接设备列表的一项。图标、状态灯等外观颜色都由它自己提供，
    /// XAML 直接绑，不用任何值转换器。
    /// </summary>
    public class vmDeviceItem
    {
        public vmDeviceItem(string model, string subText, bool isTablet, bool online, string key, string deviceId, bool bound, bool pending, bool denied)
        {
            Model = model;
            SubText = subText;
            IsTablet = isTablet;
            Online = online;
            Key = key;
            // A null DeviceId is stored as empty, so readers of DeviceId never see null.
            DeviceId = deviceId ?? "";
            // The three authorization flags are stored exactly as passed; the bindings decide
            // which badge shows from them.
            Bound = bound;
            Pending = pending;
            Denied = denied;
        }

        /// <summary>设备在列表中的键。</summary>
        public string Key { get; private set; }
        /// <summary>平板 App 上报的机器码。</summary>
        public string DeviceId { get; private set; }
        public string Model { get; private set; }
        public string SubText { get; private set; }
        public bool IsTablet { get; private set; }
        public bool Online { get; private set; }
        /// <summary>是否已授权（已绑定到本电脑）。</summary>
        public bool Bound { get; private set; }
        /// <summary>本地记录是「已付款」，但还没经授权服务器核实。
        /// UI 标「待核实」，别再误标成「未授权」。</summary>
        public bool Pending { get; private set; }
        public string BoundText { get { return "已授权"; } }
        public string PendingText { get { return "待核实"; } }
        public string PendingTip { get { return "本地记录显示已付款，正在向授权服务器核实"; } }
        /// <summary>还没授权：提示「未授权」。</summary>
        public bool Denied { get; private set; }
        public string DeniedText { get { return "未授权"; } }
        public string DeniedTip
        {
            get
            {
                // With a DeviceId the tip offers to reopen the purchase window; without one it
                // says the tablet app must be upgraded first, and CanBuy is false for that same
                // case.
                if (!string.IsNullOrEmpty(DeviceId)) return "点这里重新打开购买窗口";
                return "这台设备没有上报机器码，需先升级平板 App";
            }
        }
        /// <summary>未授权且有机器码 → 可重新打开购买窗口。</summary>
        public bool CanBuy { get { return Denied && !string.IsNullOrEmpty(DeviceId); } }
        /// <summary>
        /// Every brush getter builds a new SolidColorBrush on each read; the border and background
        /// variants use an alpha below 0xFF, so they are translucent over whatever lies behind.
        /// </summary>
        public Brush DeniedBrush { get { return new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x8A)); } }
        public Brush DeniedBorderBrush { get { return new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0x6B, 0x6B)); } }
        public Brush DeniedBgBrush { get { return new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0x6B, 0x6B)); } }

        public Brush BoundBrush { get { return new SolidColorBrush(Color.FromRgb(0x3D, 0xD6, 0x8C)); } }
        public Brush BoundBorderBrush { get { return new SolidColorBrush(Color.FromArgb(0x55, 0x22, 0xC5, 0x5E)); } }
        public Brush BoundBgBrush { get { return new SolidColorBrush(Color.FromArgb(0x1A, 0x22, 0xC5, 0x5E)); } }

        public Brush PendingBrush { get { return new SolidColorBrush(Color.FromRgb(0xB9, 0xC0, 0xCA)); } }
        public Brush PendingBorderBrush { get { return new SolidColorBrush(Color.FromArgb(0x44, 0xC8, 0xD0, 0xDA)); } }
        public Brush PendingBgBrush { get { return new SolidColorBrush(Color.FromArgb(0x14, 0xC8, 0xD0, 0xDA)); } }

        /// <summary>
        /// IsTablet picks the kind label: true gives the tablet text, false gives the phone text.
        /// </summary>
        public string KindTip { get { return IsTablet ? "平板" : "手机"; } }
        /// <summary>设备在线就不能删。</summary>
        public bool CanDelete { get { return !Online; } }
        /// <summary>
        /// Follows Online exactly as CanDelete does: an online device cannot be deleted, and the
        /// tip tells the user to disconnect first.
        /// </summary>
        public string DeleteTip { get { return Online ? "设备在线，断开后再删除" : "从列表删除"; } }

        // 设备外形尺寸。
        public double BodyWidth { get { return 24; } }
        /// <summary>
        /// The body is a fixed 24 by 17 box with 3-unit corners, whatever IsTablet says.
        /// </summary>
        public double BodyHeight { get { return 17; } }
        public CornerRadius Corner { get { return new CornerRadius(3); } }
        // 离线时半透明。
        public double BodyOpacity { get { return Online ? 1.0 : 0.6; } }
        /// <summary>
        /// Offline sets the body to 0.6 opacity and the status dot to 0.5.
        /// </summary>
        public double DotOpacity { get { return Online ? 1.0 : 0.5; } }
        /// <summary>
        /// The body, dot, title and subtitle brushes each pick one of two colors by Online, and the
        /// body and dot use the same offline color.
        /// </summary>
        public Brush BodyBrush { get { return new SolidColorBrush(Online ? Color.FromRgb(0x4C, 0x9A, 0xFF) : Color.FromRgb(0x5A, 0x63, 0x6E)); } }
        public Brush DotBrush { get { return new SolidColorBrush(Online ? Color.FromRgb(0x22, 0xC5, 0x5E) : Color.FromRgb(0x5A, 0x63, 0x6E)); } }
        public Brush TitleBrush { get { return new SolidColorBrush(Online ? Color.FromRgb(0xE6, 0xEA, 0xF0) : Color.FromRgb(0x7E, 0x88, 0x94)); } }
        public Brush SubBrush { get { return new SolidColorBrush(Online ? Color.FromRgb(0xAE, 0xB7, 0xC2) : Color.FromRgb(0x6B, 0x74, 0x80)); } }
    }
}
