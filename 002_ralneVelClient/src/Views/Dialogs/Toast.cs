/*
 * Sends plain and error messages to one shared ToastWindow, which is created on demand on the UI
 * thread and forgotten once it closes.
 */
using System;
using System.Windows;
using ralneVel.Client.Views;

namespace ralneVel.Client.Views.Dialogs
{
    /// <summary>
    /// 把消息交给同一个提示窗口显示，窗口关掉后下次再新建。
    /// </summary>
    public static class Toast
    {
        private static ToastWindow _window;

        public static void Show(string text)
        {
            Show(text, false);
        }

        public static void ShowError(string text)
        {
            Show(text, true);
        }

        private static void Show(string text, bool error)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var app = Application.Current;
            if (app == null)
            {
                return;
            }

            if (!app.Dispatcher.CheckAccess())
            {
                // Calls from other threads are re-posted to the dispatcher asynchronously, so the
                // caller never waits for the message to appear.
                app.Dispatcher.BeginInvoke(new Action(() => Show(text, error)));
                return;
            }

            if (_window == null)
            {
                var win = new ToastWindow();
                win.Closed += (s, e) =>
                {
                    // The identity check keeps a late Closed event from an older window from
                    // clearing a newer one.
                    if (ReferenceEquals(_window, win))
                    {
                        _window = null;
                    }
                };
                _window = win;
            }

            _window.ShowMessage(text, error);
        }
    }
}
