/*
 * Backs a confirm dialog with a default caption. OK or Cancel stores the choice in Result and then
 * invokes the Close callback that the view sets.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace ralneVel.Client.Views.Dialogs
{
    public class vmDialogConfirmed : ViewModelBase
    {
        public Action Close { get; set; }

        private bool _result;

        private string _title = "提示";

        private string _message;

        public vmDialogConfirmed()
        {
            Result = false;
            OkCommand = new RelayCommand(ExeOK, false);
            CancelCommand = new RelayCommand(ExeCancel, false);
        }

        public bool Result
        {
            get { return _result; }
            // Set raises a property-change notification only when the value actually changes.
            set { Set(ref _result, value); }
        }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        public RelayCommand OkCommand { get; private set; }

        public RelayCommand CancelCommand { get; private set; }

        private void ExeOK()
        {
            // Result is assigned before Close runs, so code that reads it after the dialog closes
            // sees the choice. Without a Close callback the command only records the choice.
            Result = true;

            if (Close != null)
                Close();
        }

        private void ExeCancel()
        {
            Result = false;

            if (Close != null)
                Close();
        }
    }
}
