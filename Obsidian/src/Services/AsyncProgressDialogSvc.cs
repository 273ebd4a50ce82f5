using System;
using System.Threading;
using System.Threading.Tasks;
using Obrivan.CAL.Services;
using Obsidian.UI.LongOperation;
using Unity;

namespace Obsidian.Services
{
	/// <summary>
	/// Shows the progress dialog of a long operation without blocking the caller; the dialog closes
	/// when the returned handle is disposed.
	/// </summary>
	public class AsyncProgressDialogSvc
	{
		public AsyncProgressDialogSvc(IObjectInitializationService initSvc)
		{
			initSvc.Initialize(this);
		}

		[Service]
		public IUnityContainer Container { get; set; }

		[Service]
		public IDialogSvc DialogSvc { get; set; }

		public IAsyncDialogHandle ShowProgress(string message, Progress<ProgressReport> progress = null, CancellationTokenSource cancellationSource = null)
		{
			return ShowProgress<ILongOperationViewModel>(message, progress, cancellationSource);
		}

		/// <summary>
		/// TViewModel is the view model interface the dialog is registered for. A cancellation source
		/// lets the user cancel; the reports of progress move the bar.
		/// </summary>
		public IAsyncDialogHandle ShowProgress<TViewModel>(string message, Progress<ProgressReport> progress = null, CancellationTokenSource cancellationSource = null)
			where TViewModel : class, ILongOperationViewModel
		{
			var handle = new AsyncDialogHandle();
			var viewModel = Container.Resolve<TViewModel>();
			viewModel.Message = message;
			viewModel.SetInformation(handle.Completion, progress, cancellationSource);

			DialogSvc.CreateWindow(viewModel).Show();
			return handle;
		}

		/// <summary>
		/// Disposing ends the operation: the dialog closes by itself when AutoClose is set, otherwise
		/// it stays open until the user closes it.
		/// </summary>
		private class AsyncDialogHandle : IAsyncDialogHandle
		{
			private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();

			public AsyncDialogHandle()
			{
				AutoClose = true;
			}

			public Task<bool> Completion
			{
				get { return completion.Task; }
			}

			public bool AutoClose { get; set; }

			public void Dispose()
			{
				completion.TrySetResult(AutoClose);
			}
		}
	}
}
