using System;

namespace ralneVel.Client.Core
{
    /// <summary>授权服务端对一台设备的答复（或查询失败的原因）。</summary>
    public class DeviceLicense
    {
        /// <summary>平板 App 上报的机器码。</summary>
        public string DeviceId { get; set; }
        /// <summary>已付款、已绑定到本电脑。</summary>
        public bool IsBound { get; set; }
        /// <summary>已付金额。</summary>
        public decimal Amount { get; set; }
        /// <summary>单价。</summary>
        public decimal Price { get; set; }
        /// <summary>绑到的商品名。</summary>
        public string ProductName { get; set; }
        /// <summary>绑定时间；服务端没给就是 null。</summary>
        public DateTime? BoundTime { get; set; }
        /// <summary>查询失败的原因；拿到答复时为 null。</summary>
        public string Error { get; set; }

        /// <summary>拿到了服务端的答复（没有 Error）。失败不等于没付款。</summary>
        public bool QuerySucceeded { get { return string.IsNullOrEmpty(Error); } }
    }
}
