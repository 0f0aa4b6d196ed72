using System.Collections.Generic;

namespace ralneVel.Client.Core
{
    /// <summary>settings.json 的内容。</summary>
    public class AppSettings
    {
        /// <summary>开机自启。</summary>
        public bool Autostart { get; set; }
        /// <summary>网页端开关；null = 从没设过。</summary>
        public bool? WebEnabled { get; set; }
        /// <summary>上次选的码率（Mbps），0 = 没设过。</summary>
        public int BitrateMbps { get; set; }
        /// <summary>设备历史，按显示顺序。</summary>
        public List<KnownDevice> Devices { get; set; }
        /// <summary>记住的已授权机器码。</summary>
        public List<string> BoundDevices { get; set; }
    }
}
