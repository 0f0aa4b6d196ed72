/*
 * Holds the main window's bindable state. The view fills the public Action fields; commands and
 * many property setters only call those actions through Invoke, which skips null ones. For
 * devices, it keeps a history list loaded from AppSettingsStore and merges each online client list
 * from ReloadDevices into it. It then rechecks bound flags through License, saves the list back
 * and rebuilds the Devices rows, with online rows first. A separate set of bound device IDs stands
 * in for the license answer when it is Unknown. Encoding values start from fixed defaults, except
 * the bitrate, which comes from saved settings when one is present.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using ralneVel.Client.Core;
using ralneVel.Client.ViewModels;

namespace ralneVel.Client.Views
{
    public class vmMain : ViewModelBase
    {
        /// <summary>
        /// The device history. The constructor replaces it with the loaded settings list, and
        /// SaveDeviceHistory hands this same instance back to the settings.
        /// </summary>
        private readonly List<KnownDevice> _lastKnown;

        /// <summary>
        /// May be null. Then every verdict counts as Unknown and bound flags come only from saved
        /// data.
        /// </summary>
        public LicenseService License;

        /// <summary>
        /// Assigned by the view. An action left null makes its command or setter do nothing.
        /// </summary>
        public Action InstallRequest;
        public Action AddDisplayRequest;
        public Action RemoveDisplayRequest;
        public Action RefreshDisplayRequest;
        public Action StartToggleRequest;
        public Action TestRequest;
        public Action SaveFrameRequest;
        public Action ClearLogRequest;
        public Action CopyWebUrlRequest;
        public Action DownloadApkRequest;
        public Action ApplyEncodingRequest;
        public Action BandChangedRequest;
        public Action CodecPreferenceRequest;
        public Action TargetChangedRequest;
        public Action PreviewToggleRequest;
        public Action WebToggleRequest;
        public Action StartupToggleRequest;
        /// <summary>
        /// Receives the clicked device row. It is reached only through LicenseDeviceCommand.
        /// </summary>
        public Action<vmDeviceItem> LicenseDeviceRequest;

        private bool _canInstall;
        private bool _canAdd;
        private bool _canRemove;
        private string _driverStatusText;
        private vmDisplayItem _selectedDisplay;
        private bool _hasNoDevices;
        private string _startLabel;
        private string _testLabel;
        private ImageSource _webQr;
        private string _status;
        private string _stats;
        private string _hint;
        private bool _previewOn;
        private bool _autostartOn;
        private string _previewInfo;
        private ImageSource _previewFrame;
        private string _codecState;
        private double _quality;
        private double _fps;
        private double _bands;
        private double _bitrateMbps;
        private int _bitrateSaved;

        public RelayCommand InstallCommand { get; private set; }
        public RelayCommand AddDisplayCommand { get; private set; }
        public RelayCommand RemoveDisplayCommand { get; private set; }
        public RelayCommand RefreshDisplayCommand { get; private set; }
        public RelayCommand StartToggleCommand { get; private set; }
        public RelayCommand TestCommand { get; private set; }
        public RelayCommand SaveFrameCommand { get; private set; }
        public RelayCommand ClearLogCommand { get; private set; }
        public RelayCommand CopyWebUrlCommand { get; private set; }
        public RelayCommand DownloadApkCommand { get; private set; }
        public RelayCommand<vmDeviceItem> DeleteDeviceCommand { get; private set; }
        public RelayCommand<vmDeviceItem> LicenseDeviceCommand { get; private set; }

        public bool CanInstall { get => _canInstall; set => Set(ref _canInstall, value); }
        public bool CanAdd { get => _canAdd; set => Set(ref _canAdd, value); }
        public bool CanRemove { get => _canRemove; set => Set(ref _canRemove, value); }
        public string DriverStatusText { get => _driverStatusText; set => Set(ref _driverStatusText, value); }

        public ObservableCollection<vmDisplayItem> Displays { get; private set; }

        public vmDisplayItem SelectedDisplay
        {
            get => _selectedDisplay;
            // Set returns true only when the value really changes, so the request fires once per
            // change and never on re-assigning the same value. The other request-raising setters
            // below follow the same pattern.
            set { if (Set(ref _selectedDisplay, value)) Invoke(TargetChangedRequest); }
        }

        public ObservableCollection<vmDeviceItem> Devices { get; private set; }

        public bool HasNoDevices { get => _hasNoDevices; set => Set(ref _hasNoDevices, value); }

        /// <summary>
        /// An empty or blank ID is ignored. An unknown ID is added to history as a tablet entry and
        /// saved at once. The rebuild reuses _lastOnline, the list from the last ReloadDevices, so
        /// online rows stay online.
        /// </summary>
        public void NoteDeniedDevice(string deviceId, string name)
        {
            string did = (deviceId ?? "").Trim();
            if (did.Length == 0) return;
            bool changed = false;
            KnownDevice known = _lastKnown.Find(d => string.Equals((d.DeviceId ?? "").Trim(), did, StringComparison.Ordinal));
            if (known == null)
            {
                // ExtractModel strips anything from the first parenthesis onward.
                string model = ExtractModel(name ?? "");
                known = new KnownDevice
                {
                    Name = string.IsNullOrWhiteSpace(model) ? "Android 设备" : model,
                    DeviceId = did,
                    Kind = "tablet"
                };
                _lastKnown.Add(known);
                SaveDeviceHistory();
                changed = true;
            }
            // 新记下的设备，或第一次被拒绝的设备，都要重建列表，让拒绝状态显示出来。
            if (changed || _deniedRows.Add(did))
            {
                RebuildDevices(_lastOnline);
            }
        }

        /// <summary>
        /// A null list is stored as an empty one and then rebuilds every row as offline.
        /// </summary>
        public void ReloadDevices(IList<ClientInfo> clients)
        {
            _lastOnline = clients ?? new List<ClientInfo>();
            // 网页端的条目不进历史库，以前留下的清掉。
            if (_lastKnown.RemoveAll(d => IsWebDeviceName(d.Name)) > 0)
            {
                SaveDeviceHistory();
            }

            if (clients != null && clients.Count > 0)
            {
                foreach (ClientInfo ci in clients)
                {
                    // Web clients and null entries are skipped, and so is a client with neither an
                    // ID nor a name.
                    if (ci == null || ci.IsWeb) continue;
                    string did = (ci.DeviceId ?? "").Trim();
                    string name = ci.Name ?? "";
                    if (did.Length == 0 && name.Trim().Length == 0) continue;

                    // Without a match, a new history entry is created; otherwise the match is
                    // updated in place.
                    KnownDevice known = FindKnown(did, name);
                    // For example, 2560x1600 has a ratio of 1.6 and counts as a tablet, while
                    // 1080x2400 has 2.22 and counts as a phone.
                    string kind = IsTabletBySize(ci.Width, ci.Height) ? "tablet" : "phone";
                    if (known == null)
                    {
                        _lastKnown.Add(new KnownDevice
                        {
                            Name = name,
                            DeviceId = did,
                            Width = ci.Width,
                            Height = ci.Height,
                            Kind = kind,
                            Bound = IsBoundNow(did, false)
                        });
                    }
                    else
                    {
                        known.Name = name;
                        // A client that sends no ID does not erase an ID stored earlier.
                        if (did.Length > 0) known.DeviceId = did;
                        known.Width = ci.Width;
                        known.Height = ci.Height;
                        known.Kind = kind;
                        // When the verdict is Unknown, the entry keeps its earlier Bound flag, or
                        // gets it from _boundIds.
                        known.Bound = IsBoundNow(did, known.Bound);
                    }
                }
                // 把这次在线设备的信息（含 DeviceId）写回历史库。
                SaveDeviceHistory();
            }

            // 历史库里标成已授权的条目拿 DeviceId 再校验一遍：授权服务明确拒绝的，
            // 把已授权标记清掉。
            bool needRevoke = false;
            if (License != null)
            {
                // This pass only clears Bound flags; it never sets one.
                foreach (KnownDevice known in _lastKnown)
                {
                    string did = (known.DeviceId ?? "").Trim();
                    if (did.Length == 0 || !known.Bound) continue;
                    if (License.Check(did) == LicenseVerdict.Denied)
                    {
                        known.Bound = false;
                        needRevoke = true;
                    }
                }
            }
            if (needRevoke) SaveDeviceHistory();

            // Receives the original argument; a null rebuilds all rows as offline.
            RebuildDevices(clients);
        }

        private static bool IsWebDeviceName(string name)
        {
            return (name ?? "").TrimStart().StartsWith("网页", StringComparison.Ordinal);
        }

        /// <summary>
        /// The first pass adds known devices that match an online client and the second pass adds
        /// the rest, so online rows are listed first, each group in history order. Duplicate client
        /// keys keep the last client.
        /// </summary>
        private void RebuildDevices(IList<ClientInfo> onlineClients)
        {
            var onlineByKey = new Dictionary<string, ClientInfo>();
            if (onlineClients != null)
            {
                foreach (ClientInfo ci in onlineClients)
                {
                    if (ci != null) onlineByKey[KeyOf(ci)] = ci;
                }
            }

            Devices.Clear();
            foreach (KnownDevice known in _lastKnown)
            {
                ClientInfo ci;
                // A history entry is matched by its Key against KeyOf for each online client.
                if (!onlineByKey.TryGetValue(known.Key, out ci)) continue;
                Devices.Add(MakeDeviceRow(known, ci));
            }

            foreach (KnownDevice known in _lastKnown)
            {
                if (onlineByKey.ContainsKey(known.Key)) continue;
                Devices.Add(MakeDeviceRow(known, null));
            }

            // Each history entry yields exactly one row across the two passes, so counting
            // _lastKnown matches the row count.
            HasNoDevices = _lastKnown.Count == 0;
        }

        private vmDeviceItem MakeDeviceRow(KnownDevice known, ClientInfo client)
        {
            bool online = client != null;
            // For example, "1080x2400" followed by " · " and the client's endpoint address when
            // online; an offline row gets the offline suffix instead.
            string resText = known.Width > 0 && known.Height > 0
                ? (known.Width + "x" + known.Height)
                : "分辨率未知";
            if (online && client.EndPoint != null)
            {
                resText += " · " + client.EndPoint.Address;
            }
            if (!online) resText += "（离线）";

            string deviceId = (known.DeviceId ?? "").Trim();
            LicenseVerdict verdict = VerdictOf(deviceId);
            // Allowed always authorizes. Unknown authorizes only an offline row that was bound
            // earlier. The same case for an online row sets offlineRecognized instead. Denied sets
            // only the denied flag.
            bool authorized = verdict == LicenseVerdict.Allowed
                || (!online && verdict == LicenseVerdict.Unknown && known.Bound);
            bool offlineRecognized = online && verdict == LicenseVerdict.Unknown && known.Bound;
            bool denied = verdict == LicenseVerdict.Denied;

            return new vmDeviceItem(ExtractModel(known.Name), resText, known.IsTablet, online, known.Key, deviceId,
                authorized, offlineRecognized, denied);
        }

        private LicenseVerdict VerdictOf(string deviceId)
        {
            // With no License or an empty ID, the answer is Unknown without a lookup.
            if (License == null || string.IsNullOrEmpty(deviceId)) return LicenseVerdict.Unknown;
            return License.Check(deviceId);
        }

        // 先按 DeviceId 找；找不到再按机型名找还没有 DeviceId 的旧条目，
        // 免得每连一次就多出一条。
        private KnownDevice FindKnown(string deviceId, string name)
        {
            if (deviceId.Length > 0)
            {
                KnownDevice byId = _lastKnown.Find(d => string.Equals((d.DeviceId ?? "").Trim(), deviceId, StringComparison.Ordinal));
                if (byId != null) return byId;
            }
            if (name.Trim().Length == 0) return null;
            string key = KeyOf(name);
            // Only entries without an ID are matched by name, so a device that already has an ID
            // is never matched to another device of the same model.
            return _lastKnown.Find(d => (d.DeviceId ?? "").Trim().Length == 0 && d.Key == key);
        }

        private bool IsBoundNow(string deviceId, bool fallback)
        {
            // Without a License or an ID, the caller's fallback is returned unchanged and
            // _boundIds is not touched.
            if (License == null || string.IsNullOrEmpty(deviceId)) return fallback;
            LicenseVerdict verdict = License.Check(deviceId);
            if (verdict == LicenseVerdict.Allowed)
            {
                // Definite answers are recorded in _boundIds, so a later Unknown can fall back to
                // them.
                RememberBound(deviceId, true);
                return true;
            }
            if (verdict == LicenseVerdict.Denied)
            {
                RememberBound(deviceId, false);
                return false;
            }
            // 授权结果未知：退回已保存的已绑定记录。
            return fallback || _boundIds.Contains(deviceId);
        }

        private void RememberBound(string deviceId, bool bound)
        {
            // When bound is false, the ID is removed from the set if it is there.
            if (string.IsNullOrEmpty(deviceId)) return;
            if (bound) _boundIds.Add(deviceId);
            else _boundIds.Remove(deviceId);
        }

        private void DeleteDevice(vmDeviceItem item)
        {
            if (item == null) return;
            // Removes every history entry with that Key, then saves, then removes the single row.
            // _boundIds is left as it is.
            _lastKnown.RemoveAll(d => d.Key == item.Key);
            SaveDeviceHistory();
            Devices.Remove(item);
            HasNoDevices = _lastKnown.Count == 0;
        }

        private void SaveDeviceHistory()
        {
            // The bound IDs are copied into a new list before the update lambda runs; the device
            // list is handed over as the live _lastKnown instance.
            List<string> bound = new List<string>(_boundIds);
            AppSettingsStore.Update(s =>
            {
                s.Devices = _lastKnown;
                s.BoundDevices = bound;
            });
        }

        private static string ExtractModel(string rawName)
        {
            // Example: "Pixel 7 (abc)" gives "Pixel 7". A parenthesis at index 0 keeps the whole
            // string. An empty or blank result gives the fixed placeholder name.
            if (string.IsNullOrEmpty(rawName)) return "未知设备";
            int paren = rawName.IndexOf('(');
            string head = paren > 0 ? rawName.Substring(0, paren) : rawName;
            head = head.Trim();
            return head.Length > 0 ? head : "未知设备";
        }

        // 用 DeviceId 作为唯一键，机型名做兜底。
        private static string KeyOf(string name)
        {
            // Example: " Pixel 7 " gives "name:pixel 7". The "did:" prefix used below keeps ID
            // keys and name keys apart.
            return "name:" + (name ?? "").Trim().ToLowerInvariant();
        }

        private static string KeyOf(ClientInfo client)
        {
            string did = (client.DeviceId ?? "").Trim();
            if (did.Length > 0) return "did:" + did;
            return KeyOf(client.Name);
        }

        private static bool IsTabletBySize(int width, int height)
        {
            // A missing size counts as a tablet.
            if (width <= 0 || height <= 0) return true;
            int shortSide = Math.Min(width, height);
            int longSide = Math.Max(width, height);
            return (double)longSide / shortSide < 1.7;
        }

        public string StartLabel { get => _startLabel; set => Set(ref _startLabel, value); }
        public string TestLabel { get => _testLabel; set => Set(ref _testLabel, value); }

        public bool WebOn
        {
            get => _webOn;
            set { if (Set(ref _webOn, value)) Invoke(WebToggleRequest); }
        }

        public string WebUrl { get => _webUrl; set => Set(ref _webUrl, value); }
        public string WebStatus { get => _webStatus; set => Set(ref _webStatus, value); }
        public ImageSource WebQr { get => _webQr; set => Set(ref _webQr, value); }

        public string Status { get => _status; set => Set(ref _status, value); }
        public string Stats { get => _stats; set => Set(ref _stats, value); }
        public string Hint { get => _hint; set => Set(ref _hint, value); }

        public bool PreviewOn
        {
            get => _previewOn;
            set { if (Set(ref _previewOn, value)) Invoke(PreviewToggleRequest); }
        }

        public bool AutostartOn
        {
            get => _autostartOn;
            set { if (Set(ref _autostartOn, value)) Invoke(StartupToggleRequest); }
        }

        public string PreviewInfo { get => _previewInfo; set => Set(ref _previewInfo, value); }

        public ImageSource PreviewFrame { get => _previewFrame; set => Set(ref _previewFrame, value); }

        public bool PreferH264
        {
            get => _preferH264;
            set { if (Set(ref _preferH264, value)) Invoke(CodecPreferenceRequest); }
        }

        public string CodecState { get => _codecState; set => Set(ref _codecState, value); }

        public double Quality
        {
            get => _quality;
            set { if (Set(ref _quality, value)) Invoke(ApplyEncodingRequest); }
        }

        public double Fps
        {
            get => _fps;
            set { if (Set(ref _fps, value)) Invoke(ApplyEncodingRequest); }
        }

        public double Bands
        {
            get => _bands;
            set { if (Set(ref _bands, value)) Invoke(BandChangedRequest); }
        }

        // 目标码率（Mbps）。
        // 记住上次拖到的位置：取整后的值变了才写盘（滑块拖动时 Value 会变很多次）。
        public double BitrateMbps
        {
            get => _bitrateMbps;
            set
            {
                if (!Set(ref _bitrateMbps, value)) return;
                // Example: the saved value is 24. Dragging to 24.3 rounds to 24, so nothing is
                // written; 24.6 rounds to 25 and is written. ApplyEncodingRequest still fires for
                // every distinct value.
                int mbps = (int)Math.Round(_bitrateMbps);
                if (mbps != _bitrateSaved)
                {
                    _bitrateSaved = mbps;
                    AppSettingsStore.Update(s => s.BitrateMbps = mbps);
                }
                Invoke(ApplyEncodingRequest);
            }
        }

        public ObservableCollection<string> LogLines { get; private set; }

        /// <summary>
        /// Ordinal comparison, matching the ordinal ID lookups in the history list.
        /// </summary>
        private readonly HashSet<string> _boundIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Kept so NoteDeniedDevice can rebuild the rows without new client data.
        /// </summary>
        private IList<ClientInfo> _lastOnline = new List<ClientInfo>();
        private readonly HashSet<string> _deniedRows = new HashSet<string>();
        /// <summary>
        /// Stays on unless the saved settings set WebEnabled.
        /// </summary>
        private bool _webOn = true;
        private string _webUrl = "";
        private string _webStatus = "未启动";
        private bool _preferH264 = true;

        /// <summary>
        /// If loading fails or throws, the defaults are used. The only difference is autostart: it
        /// is read from StartupManager when the load fails and set to false when it throws.
        /// </summary>
        public vmMain()
        {
            _lastKnown = new List<KnownDevice>();
            int savedBitrate = 0;
            try
            {
                AppSettings settings;
                bool exists;
                if (AppSettingsStore.TryLoad(out settings, out exists))
                {
                    _autostartOn = settings.Autostart;
                    // null = 从没设过 = 沿用默认（开）；设过了就按记录的来。
                    if (settings.WebEnabled.HasValue) _webOn = settings.WebEnabled.Value;
                    // Zero or negative saved bitrates are ignored, and the default of 24 below
                    // applies.
                    if (settings.BitrateMbps > 0) savedBitrate = settings.BitrateMbps;
                    // A null saved list keeps the empty list created above.
                    if (settings.Devices != null) _lastKnown = settings.Devices;
                    if (settings.BoundDevices != null) _boundIds.UnionWith(settings.BoundDevices);
                }
                else
                {
                    _autostartOn = StartupManager.IsEnabled();
                }
            }
            catch
            {
                // Any exception also leaves the device history empty and the bound set as filled
                // so far.
                _autostartOn = false;
            }

            Displays = new ObservableCollection<vmDisplayItem>();
            Devices = new ObservableCollection<vmDeviceItem>();
            LogLines = new ObservableCollection<string>();

            // Each command only forwards to its matching action. Invoke makes an unassigned action
            // a no-op.
            InstallCommand = new RelayCommand(() => Invoke(InstallRequest), false);
            AddDisplayCommand = new RelayCommand(() => Invoke(AddDisplayRequest), false);
            RemoveDisplayCommand = new RelayCommand(() => Invoke(RemoveDisplayRequest), false);
            RefreshDisplayCommand = new RelayCommand(() => Invoke(RefreshDisplayRequest), false);
            StartToggleCommand = new RelayCommand(() => Invoke(StartToggleRequest), false);
            TestCommand = new RelayCommand(() => Invoke(TestRequest), false);
            SaveFrameCommand = new RelayCommand(() => Invoke(SaveFrameRequest), false);
            ClearLogCommand = new RelayCommand(() => Invoke(ClearLogRequest), false);
            CopyWebUrlCommand = new RelayCommand(() => Invoke(CopyWebUrlRequest), false);
            DownloadApkCommand = new RelayCommand(() => Invoke(DownloadApkRequest), false);
            DeleteDeviceCommand = new RelayCommand<vmDeviceItem>(DeleteDevice, false);
            LicenseDeviceCommand = new RelayCommand<vmDeviceItem>(item =>
            {
                // Ignores null rows and rows whose CanBuy is false.
                if (item == null || !item.CanBuy) return;
                Invoke(() => LicenseDeviceRequest?.Invoke(item));
            }, false);

            // Backing fields are set directly, so no change notification or request fires during
            // construction, and the BitrateMbps setter does not write settings.
            _quality = 70;
            _fps = 30;
            _bands = 4;
            _bitrateMbps = savedBitrate > 0 ? savedBitrate : 24;
            // Matches _bitrateSaved to the start value, so a later setter writes only after the
            // rounded value changes.
            _bitrateSaved = (int)_bitrateMbps;
            _startLabel = "开始";
            _testLabel = "仅本地采集测试";
            _previewOn = false;
            _status = "未选择显示器";
            _stats = "未开始";
            _codecState = "当前下发 JPEG";
            _previewInfo = "尚未收到帧";
            _hint = "";
            _driverStatusText = "正在检测虚拟显示器驱动…";
            // No clients are known yet, so every history entry starts as an offline row and
            // HasNoDevices is set from the loaded history.
            RebuildDevices(null);
        }

        private static void Invoke(Action action)
        {
            if (action != null) action();
        }
    }
}
