/*
 * Builds the main view model, gives it a LicenseService, and handles its install, license,
 * autostart and clear-log requests with driver, dialog, registry and settings calls. License
 * events are passed through the Dispatcher before they touch the view model. A static logger
 * appends timestamped lines to a temp-folder file and, while a window exists, to that window's log
 * list. On load the window installs the display driver if it is missing and checks firewall rules
 * on a pool thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ralneVel.Client.Core;
using ralneVel.Client.ViewModels;
using ralneVel.Client.Views.Dialogs;

namespace ralneVel.Client.Views
{
    /// <summary>
    /// 主窗口：建 vmMain 当 DataContext，把它的请求接到 Core 里真正干活的类上。
    /// 推流相关的请求没有引擎可接，保持不赋值。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>推流用的 UDP 端口，防火墙自检要放行它。</summary>
        private const int StreamUdpPort = 5000;
        /// <summary>网页端的 TCP 端口，防火墙自检要放行它。</summary>
        private const int WebTcpPort = 8080;

        /// <summary>日志文件超过这个大小，启动时只留尾巴。</summary>
        private const long LogMaxBytes = 2 * 1024 * 1024;
        /// <summary>
        /// The amount kept after trimming. The cut then moves forward to the next line start, so a
        /// little less may remain.
        /// </summary>
        private const int LogKeepBytes = 512 * 1024;

        private static readonly object LogLock = new object();
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "lorvavel.log");

        /// <summary>窗口在时日志也显示到窗口里。</summary>
        private static volatile MainWindow _current;

        private readonly vmMain _vm;

        public MainWindow()
        {
            InitializeComponent();

            _vm = new vmMain();
            _vm.License = new LicenseService();
            DataContext = _vm;

            _vm.InstallRequest = InstallDriver;
            _vm.LicenseDeviceRequest = OpenLicenseWindow;
            _vm.StartupToggleRequest = ToggleStartup;
            _vm.ClearLogRequest = () => _vm.LogLines.Clear();

            // A revoked license marks the device as denied in the list, logs the reason and shows
            // the reason as an error toast.
            _vm.License.OnLicenseRevoked += (deviceId, reason) => Dispatcher.BeginInvoke(new Action(() =>
            {
                _vm.NoteDeniedDevice(deviceId, null);
                LogSystemLine("设备 " + deviceId + "：" + reason);
                Toast.ShowError(reason);
            }));
            // 这里没有谁上报在线设备，所以只按历史重建列表。
            _vm.License.OnStateChanged += deviceId => Dispatcher.BeginInvoke(new Action(() => _vm.ReloadDevices(null)));

            Loaded += OnLoaded;
            // Clearing _current stops later log lines from being queued to a closed window. The
            // license service is disposed together with the window.
            Closed += (s, e) =>
            {
                _current = null;
                _vm.License.Dispose();
            };
            _current = this;
        }

        /// <summary>写一行日志：追加到临时目录的日志文件，窗口在时也加到窗口里。从不抛异常。</summary>
        public static void LogSystemLine(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            try
            {
                lock (LogLock)
                {
                    // The file write and the window update each have their own catch, so a locked
                    // file still lets the line reach the window.
                    File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
            try
            {
                MainWindow wnd = _current;
                if (wnd != null) wnd.Dispatcher.BeginInvoke(new Action(() => wnd._vm.LogLines.Add(line)));
            }
            catch { }
        }

        /// <summary>日志文件太大时只留最后一段，从一整行开始。</summary>
        public static void TrimLogOnStartup()
        {
            try
            {
                lock (LogLock)
                {
                    var info = new FileInfo(LogPath);
                    if (!info.Exists || info.Length <= LogMaxBytes) return;
                    byte[] all = File.ReadAllBytes(LogPath);
                    // Trimming happens only above 2 MB. For a 3 MB file, the cut starts 512 KB
                    // before the end and moves past the next newline. With no newline after that
                    // point, the file keeps exactly the last 512 KB, starting mid-line.
                    int start = all.Length - LogKeepBytes;
                    int newline = Array.IndexOf(all, (byte)'\n', start);
                    if (newline >= 0) start = newline + 1;
                    var tail = new byte[all.Length - start];
                    Array.Copy(all, start, tail, 0, tail.Length);
                    File.WriteAllBytes(LogPath, tail);
                }
            }
            catch { }
        }

        /// <summary>第二个实例发来唤起信号：显示、还原、激活。</summary>
        public void ShowMainWindowFromSignal()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshDriverStatus();
            // A missing driver is installed at once without asking. The firewall check runs on a
            // pool thread and writes its results to the log.
            if (!ParsecVDisplayInstaller.IsInstalled()) InstallDriver();
            Task.Run(() => FirewallCheck.EnsureInboundRules(LogSystemLine, StreamUdpPort, WebTcpPort));
        }

        private void RefreshDriverStatus()
        {
            bool installed = ParsecVDisplayInstaller.IsInstalled();
            _vm.DriverStatusText = installed ? "虚拟显示器驱动：已安装" : "虚拟显示器驱动：未安装";
            _vm.CanInstall = !installed;
        }

        private async void InstallDriver()
        {
            // CanInstall stays false while installing. RefreshDriverStatus sets it back to true
            // only if the driver is still missing afterwards.
            _vm.CanInstall = false;
            bool ok = await ParsecVDisplayInstaller.InstallAsync(new Progress<string>(LogSystemLine));
            RefreshDriverStatus();
            if (ok) Toast.Show("虚拟显示器驱动安装完成");
            else Toast.ShowError("虚拟显示器驱动安装失败，详情见日志");
        }

        private void OpenLicenseWindow(vmDeviceItem item)
        {
            var dlg = new LicenseWindow(_vm.License, item.DeviceId, item.Model) { Owner = this };
            dlg.ShowDialog();
        }

        private void ToggleStartup()
        {
            // AutostartOn is read as the wanted state. The registry is changed first, and the
            // setting is saved only if that succeeds; a failure is only logged.
            bool on = _vm.AutostartOn;
            try
            {
                StartupManager.SetEnabled(on);
                AppSettingsStore.Update(s => s.Autostart = on);
            }
            catch (Exception ex)
            {
                LogSystemLine("设置开机自启失败：" + ex.Message);
            }
        }
    }
}
