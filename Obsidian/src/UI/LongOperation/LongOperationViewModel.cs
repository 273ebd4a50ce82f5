/*
 * View model for a progress dialog that follows one long-running task. SetInformation hands it the
 * task, an optional progress source and an optional cancellation source. Progress reports update
 * the message and percentage. When the task finishes, the dialog becomes closable and closes
 * itself if the task returned true. Cancel asks the user to confirm through DialogSvc before
 * signalling the cancellation source. Both validation overrides refuse to close the dialog until
 * the task is done.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrivan.CAL.Services;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;
using Obsidian.Resources;
using Obsidian.Services;
using Obsidian.Utils;
using ProgressReport = Obsidian.Services.ProgressReport;

namespace Obsidian.UI.LongOperation
{
    public class LongOperationViewModel : DialogViewModelBase, ILongOperationViewModel
    {
        #region Message
        private string _Message;
        /// <summary>
        /// Built once from the property expression and reused by the setter on every change.
        /// </summary>
        public static System.ComponentModel.PropertyChangedEventArgs MessageEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LongOperationViewModel, string>(_ => _.Message);
        #endregion
        #region CompleteProcent
        private double _CompleteProcent;
        public static System.ComponentModel.PropertyChangedEventArgs CompleteProcentEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LongOperationViewModel, double>(_ => _.CompleteProcent);
        #endregion
        #region CanClose
        private bool _CanClose;
        public static System.ComponentModel.PropertyChangedEventArgs CanCloseEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LongOperationViewModel, bool>(_ => _.CanClose);
        #endregion
        #region CanCancel
        private bool _CanCancel;
        public static System.ComponentModel.PropertyChangedEventArgs CanCancelEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LongOperationViewModel, bool>(_ => _.CanCancel);
        #endregion

        #region Cancel command
        /// <summary>
        /// Assigned by SetInformation; null when no source was given, in which case CanCancel stays
        /// false and the Cancel command cannot run.
        /// </summary>
        private CancellationTokenSource taskCancellationSource;
        #endregion

        #region IsIndeterminate
        private bool _IsIndeterminate;
        public static System.ComponentModel.PropertyChangedEventArgs IsIndeterminateEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LongOperationViewModel, bool>(_ => _.IsIndeterminate);
        #endregion

        /// <summary>
        /// Used by the Cancel command for its confirmation box, so it must be assigned before that
        /// command executes.
        /// </summary>
        [Service]
        public IDialogSvc DialogSvc { get; set; }

        public LongOperationViewModel(IObjectInitializationService initService)
            : base(initService)
        {
            CancelQuestion = UserMessages.CancelationQustionLabel;
        }

        #region ProperyMethods

        public string Message
        {
            get { return _Message; }
            set { SetProperty(ref _Message, value, MessageEventArgs); }
        }

        public double CompleteProcent
        {
            get { return _CompleteProcent; }
            set { SetProperty(ref _CompleteProcent, value, CompleteProcentEventArgs); }
        }

        public bool CanClose
        {
            get { return _CanClose; }
            set { SetProperty(ref _CanClose, value, CanCloseEventArgs); }
        }

        public bool CanCancel
        {
            get { return _CanCancel; }
            set { SetProperty(ref _CanCancel, value, CanCancelEventArgs); }
        }


        #endregion

        public string CancelQuestion { get; set; }

        public ICommand Cancel
        {
            get
            {
                // Each read builds a new command; CanExecute checks CanCancel when it is asked,
                // not when the command is built.
                return new ManagedCommand
                           {
                               CanExecuteHandler = _ => CanCancel,
                               ExecuteHandler = _ =>
                               {
                                   System.Windows.MessageBoxResult res =
                                       DialogSvc.ShowMessageBox(UserMessages.CancelationQustionLabel,
                                                                UserMessages.CancelationQustionLabel,
                                                                System.Windows.MessageBoxButton.YesNo,
                                                                System.Windows.MessageBoxImage.Question);
                                   // Only a Yes answer cancels. Cancelling only signals the token,
                                   // and the dialog stays open until closeTask itself completes.
                                   if (res == System.Windows.MessageBoxResult.Yes)
                                   {
                                       taskCancellationSource.Cancel();
                                   }
                               }

                           };
            }
        }

        public ICommand Close
        {
            get
            {
                return new ManagedCommand
                           {
                               CanExecuteHandler = _ => CanClose,
                               ExecuteHandler = _ => RaiseCloseRequest()
                           };
            }
        }

        public bool IsIndeterminate
        {
            get { return _IsIndeterminate; }
            set { SetProperty(ref _IsIndeterminate, value, IsIndeterminateEventArgs); }
        }


        /// <summary>
        /// Accepting and cancelling the dialog both return CanClose, so neither can close it while
        /// the task is still running.
        /// </summary>
        public override bool DoValidation()
        {
            return CanClose;
        }

        public override bool DoCancelValidation()
        {
            return CanClose;
        }

        /// <summary>
        /// Runs as async void, so the caller does not wait. Progress is shown while closeTask runs,
        /// and the dialog switches to its finished state once it completes.
        /// </summary>
        public async void SetInformation(Task<bool> closeTask, Progress<ProgressReport> report, CancellationTokenSource cancellationSource)
        {
            CanCancel = (cancellationSource != null);
            taskCancellationSource = cancellationSource;
            // The bar stays indeterminate until a report arrives with nonzero progress.
            IsIndeterminate = true;
            if (report != null)
                report.ProgressChanged += report_ProgressChanged;
            // Only this line waits; every step after it runs once the task has finished.
            bool closeResult = await closeTask;
            CanClose = true;
            // A false result leaves the dialog open with Close enabled, so the user can read the
            // final message.
            if (closeResult)
                RaiseCloseRequest();
            // Close returns a new command on each read, so this notice makes bindings fetch one
            // that sees CanClose as true.
            RaisePropertyChanged(() => Close);
            CanCancel = false;
            IsIndeterminate = false;
            // The bar always ends at 100, whatever the last report said.
            CompleteProcent = 100;
        }

        void report_ProgressChanged(object sender, ProgressReport value)
        {
            this.Message = value.CurrentStep;
            this.CompleteProcent = value.Progress;
            // A report of 0 shows an indeterminate bar, and a report of 40 shows a determinate bar
            // at 40.
            this.IsIndeterminate = value.Progress == 0;
        }
    }
}
