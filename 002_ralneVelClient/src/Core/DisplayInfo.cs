namespace ralneVel.Client.Core
{
    /// <summary>一台显示器。</summary>
    public class DisplayInfo
    {
        /// <summary>给人看的名字。</summary>
        public string DisplayName { get; set; }
        /// <summary>系统里的设备名。</summary>
        public string DeviceName { get; set; }
    }
}
