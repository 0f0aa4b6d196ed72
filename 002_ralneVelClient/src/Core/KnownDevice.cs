using Newtonsoft.Json;

namespace ralneVel.Client.Core
{
    /// <summary>连过本机的一台设备，存在 settings.json 的设备历史里。</summary>
    public class KnownDevice
    {
        public string Name { get; set; }
        /// <summary>平板 App 上报的机器码，旧条目可能没有。</summary>
        public string DeviceId { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>"tablet" 或 "phone"。</summary>
        public string Kind { get; set; }
        /// <summary>本地记录的已授权标记。</summary>
        public bool Bound { get; set; }

        /// <summary>
        /// 和 vmMain.KeyOf(ClientInfo) 同一种写法：有机器码用 "did:" + 机器码，
        /// 否则用 "name:" + 小写的机型名。
        /// </summary>
        [JsonIgnore]
        public string Key
        {
            get
            {
                string did = (DeviceId ?? "").Trim();
                if (did.Length > 0) return "did:" + did;
                return "name:" + (Name ?? "").Trim().ToLowerInvariant();
            }
        }

        /// <summary>没记下类别的旧条目按平板算，和按尺寸判断时尺寸未知一样。</summary>
        [JsonIgnore]
        public bool IsTablet { get { return Kind != "phone"; } }
    }
}
