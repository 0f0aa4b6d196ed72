/*
 * Shows one device's price and payment state and polls the license service until the device is
 * bound, then closes itself. The constructor fills the texts from cached data, and Loaded starts a
 * four-second DispatcherTimer plus one immediate refresh. The timer, the refresh button and the
 * buy button all go through RefreshAsync, and the _busy flag keeps those calls from overlapping.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ralneVel.Client.Core;

namespace ralneVel.Client.Views.Dialogs
{
    /// <summary>
    /// 这台 Android 设备有没有开通 Windows 设备这个功能。
    ///
    /// 它开着就代表"这台设备还开不了"，轮询会一直跑；开通了就自己关掉。
    /// </summary>
    public partial class LicenseWindow : Window
    {
        private readonly LicenseService _license;
        private readonly string _deviceId;
        private readonly string _deviceName;
        private readonly DispatcherTimer _poll;
        /// <summary>
        /// While a query is in flight, ticks and clicks that arrive are dropped rather than queued.
        /// </summary>
        private bool _busy;
        private bool _buyOpened;

        public LicenseWindow(LicenseService license, string deviceId, string deviceName)
        {
            InitializeComponent();

            _license = license;
            _deviceId = deviceId ?? "";
            _deviceName = string.IsNullOrWhiteSpace(deviceName) ? "Android 设备" : deviceName;

            DeviceText.Text = _deviceName;
            MachineCodeText.Text = string.IsNullOrEmpty(_deviceId) ? "（设备没有上报机器码）" : _deviceId;
            // The purchase URL carries the machine code, so buying stays disabled when the device
            // reported none.
            BuyButton.IsEnabled = !string.IsNullOrEmpty(_deviceId);

            // 先按上次见到的价格预填，马上就有内容，不用等网络
            var cached = _license.LastKnown(_deviceId);
            if (cached != null)
            {
                ShowPrice(cached);
            }

            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _poll.Tick += OnPollTick;

            // Stopping the timer on close keeps ticks from querying the service for a window that
            // is gone.
            Closed += (s, e) => _poll.Stop();
            Loaded += async (s, e) =>
            {
                _poll.Start();
                // Refreshing immediately saves waiting for the first four-second tick.
                await RefreshAsync();
            };
        }

        private async void OnPollTick(object sender, EventArgs e)
        {
            await RefreshAsync();
        }

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            try
            {
                var status = await _license.QueryAsync(_deviceId, _deviceName, "");
                // After a failed query the price shown earlier stays on screen and the timer keeps
                // running.
                if (!status.QuerySucceeded)
                {
                    // 查不到授权状态不等于没授权，不能因为网络抖一下就告诉用户"没开通"
                    StatusText.Text = status.Error + "。窗口开着就会一直重试。";
                    return;
                }

                ShowPrice(status);

                if (status.IsBound)
                {
                    // The timer is stopped before Close so no further tick fires while the window
                    // closes.
                    _poll.Stop();
                    StatusText.Text = "已开通，正在开始投屏…";
                    Close();
                    return;
                }

                StatusText.Text = _buyOpened
                    ? "还没有收到付款，付款完成后这里会自动关掉。"
                    : "还没有付款，点右上角打开购买页。";
            }
            finally
            {
                _busy = false;
            }
        }

        private void ShowPrice(DeviceLicense status)
        {
            var product = status.ProductName ?? "";
            if (status.Price > 0)
            {
                // The "0.##" format drops trailing zeros: a price of 12.50 with product "Pro"
                // shows ¥12.5, an ideographic space, then Pro, and 12 shows ¥12.
                PriceText.Text = "¥" + status.Price.ToString("0.##") + (product.Length == 0 ? "" : "\u3000" + product);
            }
            else if (product.Length > 0)
            {
                PriceText.Text = product;
            }
            else
            {
                PriceText.Text = "以购买页为准";
            }
        }

        private void OnBuyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Device id and name are escaped as query values, and manufacturer is always sent
                // empty.
                var url = _license.BaseUrl
                    + "/buy?device=" + Uri.EscapeDataString(_deviceId)
                    + "&model=" + Uri.EscapeDataString(_deviceName)
                    + "&manufacturer=";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                _buyOpened = true;
                StatusText.Text = "已在浏览器打开购买页，付款完成后这里会自动关掉。";
                // Polling is started again if it had stopped, so a payment finished in the browser
                // is picked up and closes the window.
                if (!_poll.IsEnabled)
                {
                    _poll.Start();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "打开购买页失败：" + ex.Message;
            }
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "正在刷新授权状态…";
            await RefreshAsync();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
