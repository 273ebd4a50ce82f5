using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using JalsaLor.Utils;
using Unity;
using Obsidian.Resources;
using Obsidian.Services;
using Obsidian.Services.Hid;

namespace Obsidian {
	/// <summary>
	/// Logica di interazione per App.xaml
	/// </summary>
	public partial class App : Application {
		private ObsidianBootstrapper _bootstapper;
		protected override void OnStartup(StartupEventArgs e) {
			Logger.Instance.DeleteLogs(10, 30 * 1024 * 1024);

			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

			
			
			base.OnStartup(e);
			Bootstrapper = new ObsidianBootstrapper();
			Bootstrapper.Run();
			Dispatcher.BeginInvoke(new Action(() => this.UnityContainer.Resolve<LightSaberSolutionManager>().LoadDefaultSolution()), new object[0]);
		}

		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
			Dispatcher.BeginInvoke(new Action(() => this.ReportError(e.Exception)), new object[0]);
			e.SetObserved();
		}

		public ObsidianBootstrapper Bootstrapper {
			get { return this._bootstapper; }
			private set { this._bootstapper = value; }
		}

		public IUnityContainer UnityContainer {
			get {
				return this.Bootstrapper.Container;
			}
		}

		private void App_OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
			this.ReportError(e.Exception);
			e.Handled = true;
		}

		HashSet<string> currentErrorMessages = new HashSet<string>();

		public IEnumerable<Exception> GetInternalExceptions(Exception ex) {
			if (ex is AggregateException) {
				yield return ex;
				AggregateException aggregate = (AggregateException) ex;
				foreach (var internalException in aggregate.InnerExceptions) {
					foreach (var _ex in GetInternalExceptions(internalException)) {
						yield return _ex;
					}
				}
			} else {
				while(ex != null) {
					yield return ex;
					ex = ex.InnerException;
				}
			}
		}

		public bool IsExceptionInChain<T>(Exception ex) where T:Exception {
			return GetInternalExceptions(ex).OfType<T>().Any();
		}

		private void ReportError(Exception exception) {
			this.LogError(exception);
			if (IsIgnoredError(exception)) {
				Logger.Instance.WriteLogLine("Previous error was ignored");
				return;
			}
			if (GetInternalExceptions(exception).OfType<DeviceIsNotConnectedException>().Any()) {
				this.UnityContainer.Resolve<DeviceManager>().ForceDisconnectDevice();
				
			}



			var userEx = GetInternalExceptions(exception).OfType<IUserMessageException>().LastOrDefault();
			string messageToShow;
			if (userEx != null) {
				messageToShow = userEx.Message;
				Logger.Instance.WriteLogLine("Previous error was a message exception");
			} else {
#if DEBUG
				if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
#endif
				Logger.Instance.WriteLogLine("Previous error was unexpected");
				messageToShow = UserMessages.UnexpectedErrorMessage;
			}
			if (currentErrorMessages.Add(messageToShow)) {
				UnityContainer.Resolve<Obrivan.CAL.Services.IDialogSvc>().ShowMessageBox(messageToShow, UserMessages.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				currentErrorMessages.Remove(messageToShow);
			}
		}

		protected bool IsIgnoredError(Exception ex) {
			if (GetInternalExceptions(ex).Any(_ex => _ex.StackTrace != null && _ex.StackTrace.Contains("at System.Windows.StyleHelper.EvaluateOldNewStates"))) return true;
			return false;
		}

		public void LogError(Exception ex) {
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			string format = "\r\nException: \r\n   Message: {0}\r\n   StackTrace: {1}\r\n";
			while (ex != null) {
				sb.AppendFormat(format, ex.Message, ex.StackTrace);
				ex = ex.InnerException;
				format = "\r\n--> Inner exception: \r\n   Message: {0}\r\n   StackTrace: {1}\r\n";
			}
			JalsaLor.Utils.Logger.Instance.WriteLogLine(sb.ToString());
		}
	}
}
