/*
 * Enforces a single running instance and hosts the main window. The first process to create the
 * named mutex becomes the primary: it opens a named auto-reset event and starts a background
 * thread that waits on it and posts each signal to the UI thread to bring the window forward. A
 * later process finds the mutex already taken, sets that event and shuts itself down without
 * showing anything. After showing MainWindow, the primary starts Core.AutoUpdater. The updater's
 * confirm callback answers yes silently while the window is hidden or minimized and otherwise
 * shows a modal dialog; its pre-update callback shuts the app down. Unhandled exceptions from the
 * UI thread and from other threads are written to the shared log.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ralneVel.Client.Core;
using ralneVel.Client.Views;
using ralneVel.Client.Views.Dialogs;

namespace ralneVel.Client
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The Local\ prefix puts both names in the current session's namespace, so the
        /// single-instance check and the wake-up signal only reach processes in the same session.
        /// </summary>
        const string MutexName = @"Local\ralneVel.SingleInstance";
        const string ShowEventName = @"Local\ralneVel.ShowWindow";
        /// <summary>
        /// Held by the primary process from startup until OnExit, where it is released and closed.
        /// </summary>
        Mutex _instanceLock;
        /// <summary>
        /// Created only in the primary; a second process never stores it and just opens the
        /// existing event by name.
        /// </summary>
        EventWaitHandle _showSignal;
        // true=本次启动拿到互斥量（主实例），false=已有实例在跑（本进程是要被关掉的"第二个实例"）
        bool _ownsInstance;

        static void LogProcess(string message)
        {
            Views.MainWindow.LogSystemLine(message);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += Domain_UnhandledException;
            // With initiallyOwned true, only the process that actually creates the mutex gets
            // ownership; a later process gets a handle to the existing one, createdNew is false
            // and it owns nothing.
            _instanceLock = new Mutex(true, MutexName, out var createdNew);
            _ownsInstance = createdNew;
            if (!createdNew)
            {
                // 已有实例在跑 → 告诉那个实例"把窗口亮出来"，本进程直接退出（静默，不弹提示）。
                try
                {
                    // 老实例刚启动时可能还没建好事件对象，重试一次
                    if (!EventWaitHandle.TryOpenExisting(ShowEventName, out var evt))
                    {
                        // One retry after 400 ms covers a primary that has already created the
                        // mutex but has not yet reached the line that creates the event.
                        Thread.Sleep(400);
                        EventWaitHandle.TryOpenExisting(ShowEventName, out evt);
                    }
                    if (evt == null)
                    {
                        LogProcess("第二个实例：打不开老实例的唤起事件，本进程退出（老实例自己会把窗口亮出来）");
                    }
                    // A using block accepts a null resource, so when both opens fail this skips
                    // Set and disposal without throwing.
                    using (evt) { evt?.Set(); }
                }
                catch (Exception ex) { LogProcess("第二个实例：发唤起信号失败\n" + ex); }
                LogProcess("第二个实例：已通知老实例唤起窗口，本进程退出");
                // Shutdown runs OnExit, which logs the second-instance exit and closes the mutex
                // handle without releasing it.
                Shutdown();
                return;
            }
            base.OnStartup(e);
            // 主实例：启动时整理上一次的日志
            Views.MainWindow.TrimLogOnStartup();
            LogProcess("主实例启动：" + Environment.CommandLine);

            // 主实例端的唤起监听：第二个实例发来信号 → 在 UI 线程拉起窗口
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // The UI dispatcher is captured once, and the waiter posts WakeMainWindow through it
            // with BeginInvoke so the background thread never blocks on the UI.
            var ui = Dispatcher;
            var waiter = new Thread(() =>
            {
                // AutoReset means each Set releases one WaitOne and the event resets itself, so
                // several signals that arrive before the loop waits again collapse into one
                // wake-up.
                while (true)
                {
                    try { _showSignal.WaitOne(); } catch { break; }   // handle 被释放/进程退出就结束
                    try { ui.BeginInvoke(new Action(WakeMainWindow)); } catch { break; }
                }
            })
            {
                // A background thread does not keep the process alive, so this endless wait never
                // holds up exit.
                IsBackground = true,
                Name = "ShowSignalWaiter",
            };
            waiter.Start();

            // WakeMainWindow retries if a signal is handled before MainWindow is assigned here.
            var wnd = new Views.MainWindow();
            MainWindow = wnd;
            wnd.Show();
            // Runs after MainWindow is assigned and shown, because IsMainWindowVisible reads it
            // when the updater asks for confirmation.
            InitAutoUpdate();
        }

        /// <summary>
        /// 启动自动更新检查。
        /// </summary>
        void InitAutoUpdate()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string okFlag = Path.Combine(appDir, "update.ok");
            // Whether update.ok exists is passed to the updater as skipOnce, and the file is
            // deleted right away so only this one start sees it.
            bool parentVerified = File.Exists(okFlag);
            if (parentVerified)
            {
                // 用完即删
                try { File.Delete(okFlag); } catch { }
            }
            // Any exception from starting the updater is swallowed, so a failing update setup
            // never stops the app.
            try
            {
                Core.AutoUpdater.Start(
                    serverUrl: WebApiUrl,
                    manifestPath: "update/manifest_client.json",
                    exeName: "lorvavel.exe",
                    skipOnce: parentVerified,
                    force: false,
                    confirm: SelectConfirmUpdateAsync,
                    exit: ExitForUpdate);
            }
            catch { }
        }

        /// <summary>
        /// Returns true at once without any UI when the window is hidden or minimized. Otherwise it
        /// posts a modal confirm dialog to the UI thread and completes the task with the dialog's
        /// Result, or with false if showing it throws.
        /// </summary>
        System.Threading.Tasks.Task<bool> SelectConfirmUpdateAsync(Core.UpdateManifest manifest)
        {
            // 托盘模式（窗口隐藏起来时）：静默更新不弹窗；用户当前正在用主窗口时：弹窗让他选
            if (!IsMainWindowVisible())
            {
                LogProcess("自动更新：检测到新版本 " + manifest.version + "，托盘模式静默更新（不弹窗）");
                return System.Threading.Tasks.Task.FromResult(true);
            }
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            // BeginInvoke hands the task back to the caller immediately; it completes only after
            // the user closes the dialog.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    string msg = "发现新版本 " + manifest.version + "\n\n" + manifest.changeLog + "\n\n是否立即更新？";
                    var vm = new Views.Dialogs.vmDialogConfirmed { Message = msg };
                    var dlg = new Views.Dialogs.DialogConfirmedView { DataContext = vm, Owner = System.Windows.Application.Current.MainWindow };
                    // The view model's Close event closes the dialog, which ends ShowDialog so
                    // Result can be read.
                    vm.Close += () => dlg.Close();
                    dlg.ShowDialog();
                    tcs.SetResult(vm.Result);
                }
                catch { tcs.SetResult(false); }
            }));
            return tcs.Task;
        }

        void ExitForUpdate()
        {
            // Posted through the dispatcher, so Shutdown runs on the UI thread whichever thread
            // the updater calls this from.
            Dispatcher.BeginInvoke(new Action(() => { Shutdown(); }));
        }

        /// <summary>主窗口是否可见（不在托盘里）。在 UI 线程判断。</summary>
        bool IsMainWindowVisible()
        {
            // From another thread it calls itself synchronously on the UI thread; any failure
            // counts as not visible, which leads to a silent update.
            if (!Dispatcher.CheckAccess())
            {
                try { return Dispatcher.Invoke(IsMainWindowVisible); } catch { return false; }
            }
            var mw = MainWindow;
            if (mw == null) return false;
            // A minimized window counts as not visible, the same as one hidden to the tray.
            return mw.IsVisible && mw.WindowState != WindowState.Minimized;
        }

        /// <summary>第二个实例发来唤起信号：把主窗口拉到前台（窗口若已建好就亮出来，否则稍后重试）</summary>
        void WakeMainWindow()
        {
            WakeMainWindow(0);
        }

        void WakeMainWindow(int attempt)
        {
            if (Current.MainWindow is Views.MainWindow mw)
            {
                mw.ShowMainWindowFromSignal();
                return;
            }
            // At most four tries: attempt 0 runs immediately, then attempts 1, 2 and 3 each follow
            // 300 ms after the previous one, about 900 ms in all before it gives up.
            if (attempt >= 3) return;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The timer stops itself inside its own tick, so each scheduled retry fires only once.
            timer.Tick += (s, e) => { timer.Stop(); WakeMainWindow(attempt + 1); };
            timer.Start();
        }

        /// <summary>UI 线程未处理异常兜底：吞掉异常 + 写日志，不让进程被拉掉</summary>
        void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogProcess("[异常] UI 线程未处理异常，已吞掉（程序继续跑）\n" + e.Exception);
            // Setting Handled keeps the dispatcher loop running instead of letting the exception
            // end the process.
            e.Handled = true;
        }

        /// <summary>后台线程未处理异常兜底：记日志（进程即将终止，能记一笔是一笔）</summary>
        void Domain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs, because this event cannot stop the process from terminating.
            LogProcess("[崩溃] 后台线程未处理异常，进程即将终止\n"
                + (e.ExceptionObject == null ? "null" : e.ExceptionObject.ToString()));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogProcess(_ownsInstance ? "进程退出" : "第二个实例退出");
            // The mutex is released only when this process owns it, since a second instance never
            // held it and releasing an unowned mutex throws.
            try { if (_ownsInstance && _instanceLock != null) _instanceLock.ReleaseMutex(); } catch { }
            if (_instanceLock != null) { _instanceLock.Close(); _instanceLock = null; }
            base.OnExit(e);
        }

        /// <summary>
        /// Settable at runtime, but InitAutoUpdate reads it only once, at startup.
        /// </summary>
        public static string WebApiUrl { get; set; } = "https://www.update-server.example:7211";
    }
}
