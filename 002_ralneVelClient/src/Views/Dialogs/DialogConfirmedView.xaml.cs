/*
 * Shows a modal yes/no window bound to a vmDialogConfirmed. It returns the view model's Result
 * after the view model raises Close or the window is closed.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace ralneVel.Client.Views.Dialogs
{
    /// <summary>
    /// DialogConfirmedView.xaml 的交互逻辑
    /// </summary>
    public partial class DialogConfirmedView : Window
    {
        public DialogConfirmedView()
        {
            InitializeComponent();
        }

        public static bool Confirm(Window owner, string title, string message)
        {
            // A blank title falls back to the default caption, and a null message becomes empty
            // text.
            var vm = new vmDialogConfirmed()
            {
                Title = string.IsNullOrWhiteSpace(title) ? "提示" : title,
                Message = message ?? "",
            };

            return Confirm(owner, vm);
        }

        public static bool Confirm(Window owner, vmDialogConfirmed vm)
        {
            if (vm == null)
            {
                return false;
            }

            var dlg = new DialogConfirmedView();
            dlg.DataContext = vm;
            // A visible owner is attached and used for placement. Otherwise the dialog centres
            // itself on the screen.
            if (owner != null && owner.IsVisible)
            {
                dlg.Owner = owner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // The view model closes this particular dialog. ShowDialog blocks until the window
            // closes, and only then is Result read.
            vm.Close += () => dlg.Close();
            dlg.ShowDialog();

            return vm.Result;
        }
    }
}
