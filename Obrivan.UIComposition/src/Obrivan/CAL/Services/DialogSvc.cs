/*
 * Shows message boxes and dialogs, built from element definitions registered under the DialogSvc
 * context. CreateWindow resolves a missing view model and builds the runtime object. It returns
 * the view if it is already a dialog view, otherwise wraps it in a generic dialog. A set of
 * ignored message-box ids is loaded from a comma-separated setting and shared by the ignorable
 * message box and the get, set and reset methods. Each change writes the set back to settings.
 * DisableMessageBox and DisableAllDialogs stop windows from being shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Obrivan.Core;
using Obrivan.UIComposition;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;
using Unity;

namespace Obrivan.CAL.Services
{
	/// <summary>
	/// Service that displays DialogBox's.
	/// </summary>
	public class DialogSvc : IDialogSvc, IUIElementManager
	{
		private readonly IUnityContainer container;
		/// <summary>
		/// If the setting is empty, Split gives one empty string, so the set then holds "".
		/// </summary>
		private HashSet<string> ignoredSaveSolutionDialogs;

		public DialogSvc(IUnityContainer container)
		{
			container = container.AssertParameterNotNull("container");
			this.container = container;
			DefinitionManager = this.container.Resolve<UIDefinitionManager>();
			ignoredSaveSolutionDialogs =
				new HashSet<string>(DialogSettings.Default.IgnoredSaveSolutionDialogs.Split(','));
			EventInvokers.RaiseIfExits(ContainerAttached, this, null);
		}


		#region IDialogSvc Members

		/// <summary>
		/// Show a MessageBox as a child of the currently active window
		/// </summary>
		/// <param name="messageBoxText"></param>
		/// <param name="caption"></param>
		/// <param name="button"></param>
		/// <param name="icon"></param>
		/// <returns></returns>
		public MessageBoxResult ShowMessageBox(string messageBoxText, string caption = null, MessageBoxButton button = MessageBoxButton.OK,
		                                       MessageBoxImage icon = MessageBoxImage.None)
		{
			// Returns Cancel without creating a window.
			if ( DisableMessageBox ) return MessageBoxResult.Cancel;
			caption = caption ?? messageBoxText;

			var messageWindow = container.Resolve<IGenericDialog>();
			messageWindow.Buttons = button;
			messageWindow.Icon = icon;
			messageWindow.Title = caption;
			messageWindow.Content = messageBoxText;

			// The resolved dialog is passed in as the view model, so its window comes from the
			// definition for IGenericDialog. Result is read once the modal window closes.
			ShowDialog(messageWindow);
			return messageWindow.Result;
		}

		public MessageBoxResult ShowIgnorableMessageBox(string messageBoxText,
		                                                string messageBoxId,
		                                                string IgnoredCheckBoxText,
		                                                string caption = null,
		                                                MessageBoxButton button = MessageBoxButton.OK,
		                                                MessageBoxImage icon = MessageBoxImage.None,
		                                                MessageBoxResult defaultMessageBoxResult = MessageBoxResult.OK)
		{
			// An id already marked as ignored returns the default result without showing anything.
			if ( DisableMessageBox || ignoredSaveSolutionDialogs.Contains(messageBoxId) )
				return defaultMessageBoxResult;

			caption = caption ?? messageBoxText;

			var messageWindow = container.Resolve<IGenericDialog>();
			messageWindow.Buttons = button;
			messageWindow.MessageBoxId = messageBoxId;
			// AlwaysShowDialog starts true. If it is false after showing and the result is OK, the
			// id is recorded.
			messageWindow.AlwaysShowDialog = true;
			messageWindow.DefaultResult = defaultMessageBoxResult;
			messageWindow.Icon = icon;
			messageWindow.Title = caption;
			messageWindow.Content = messageBoxText;
			messageWindow.Result = defaultMessageBoxResult;
			messageWindow.IgnoredCheckBoxText = IgnoredCheckBoxText;
			ShowDialog(messageWindow);

			if ( !messageWindow.AlwaysShowDialog && messageWindow.Result == MessageBoxResult.OK )
			{
				ignoredSaveSolutionDialogs.Add(messageWindow.MessageBoxId);

				var arr = ignoredSaveSolutionDialogs.ToArray();
				// Saves the whole set as one comma-joined string, for example ids a and b as "a,b"
				// in some order.
				DialogSettings.Default.IgnoredSaveSolutionDialogs = String.Join(",", arr);
				DialogSettings.Default.Save();
			}
			return messageWindow.Result;
		}


		/// <summary>
		/// Shows a view in a window as a modal dialog. 
		/// If the view is a framework element, then it's DataContext is used for 
		/// databinding purposes in the window.
		/// </summary>
		/// <param name="viewModel"></param>
		/// <returns></returns>
		public bool? ShowDialog<TViewModel>(TViewModel viewModel= null) where TViewModel : class
		{
			if ( DisableAllDialogs ) return false;
			IDialogView dlgWindow = CreateWindow(viewModel);
			// Marks the window as modal before it is shown.
			dlgWindow.IsDialog = true;
			return dlgWindow.ShowDialog();
		}

		public bool ResetIgnoredDialogBoxes()
		{
			// Unlike loading an empty setting, this leaves the set truly empty. It always returns
			// true.
			ignoredSaveSolutionDialogs = new HashSet<string>();
			DialogSettings.Default.IgnoredSaveSolutionDialogs = "";
			DialogSettings.Default.Save();
			return true;
		}

		public bool GetIgnorableDialogState(string messageBoxId)
		{
			return ignoredSaveSolutionDialogs.Contains(messageBoxId);
		}

		public void SetIgnorableDialogState(string messageBoxId, bool value)
		{
			// Adding an id that is already there or removing one that is absent changes nothing,
			// but the set is saved either way.
			if ( value )
				ignoredSaveSolutionDialogs.Add(messageBoxId);
			else
				ignoredSaveSolutionDialogs.Remove(messageBoxId);

			var arr = ignoredSaveSolutionDialogs.ToArray();
			DialogSettings.Default.IgnoredSaveSolutionDialogs = String.Join(",", arr);
			DialogSettings.Default.Save();

		}

		public bool DisableMessageBox { get; set; }

		public bool DisableAllDialogs { get; set; }

		public void Show(IDialogView view)
		{
			view = view.AssertParameterNotNull("view");
			view.Show();
		}

		#endregion

		#region IUIElementManager Members

		public UIElementRuntimeInfo CreateRuntimeObject<TViewModel>(TViewModel viewModel = null) where TViewModel : class
		{
			// Looks up the definition by the DialogSvc context and the static view-model type, not
			// the runtime type of the instance.
			var elDef = DefinitionManager.GetElementDefinition(typeof( DialogSvc), typeof(TViewModel), true);
			var elRTI = elDef.GetRuntimeInfo(this, viewModel);
			elRTI.PanelInformation = new PanelInformation() { RuntimeInfo = elRTI, IsAttached = true };
			// Uses a no-op attacher, so attaching only marks the panel information; the view is
			// not placed into any panel.
			elRTI.Attacher = (o, u) => { };
			elRTI.AttachToPanel();
			// Subscribers receive the panel information of the new element.
			EventInvokers.RaiseIfExits(PanelContainerCreated, this, new UIElementManagerEventArgs(this, elRTI.PanelInformation));
			return elRTI;
		}

		public IDialogView CreateWindow<TViewModel>(TViewModel viewModel = null) where TViewModel : class
		{
			if ( DisableAllDialogs ) return null;
			// A null view model is resolved from the container.
			viewModel = viewModel ?? container.Resolve<TViewModel>();
			var elRTI = CreateRuntimeObject(viewModel);
			var view = elRTI.View;
			var dlgWindow = view as IDialogView;
			if ( dlgWindow != null )
				return dlgWindow;
			var wrapperWindow = container.Resolve<IGenericDialog>();
			wrapperWindow.Content = view;
			// The title comes from DialogWindow.GetDialogTitle only when the view is a UIElement.
			view.IfIs((UIElement a) => wrapperWindow.Title = DialogWindow.GetDialogTitle(a));
			// Recurses with the wrapper as view model. This ends once the definition for
			// IGenericDialog yields a view that is an IDialogView.
			return CreateWindow(wrapperWindow);
		}

		/// <summary>
		/// Creates a dialog window for the given viewModel, shows it modelessly and returns the window to the caller
		/// </summary>
		/// <param name="viewModel"></param>
		/// <returns></returns>
		public IDialogView Show<TViewModel>(TViewModel viewModel = null) where TViewModel : class
		{
			if ( DisableAllDialogs ) return null;
			IDialogView dlgWindow = CreateWindow(viewModel);
			// When the window closes, focus goes back to its owner window.
			dlgWindow.Closed += (s, e) => ((Window)dlgWindow).Owner.Focus();
			dlgWindow.Show();
			return dlgWindow;
		}

		public event EventHandler<UIElementManagerEventArgs> ContainerAttached;

		public event EventHandler<UIElementManagerEventArgs> PanelContainerCreated;

		public event EventHandler<UIElementManagerEventArgs> PerspectiveChanged
		{
			// The handler is dropped, so this event never reaches subscribers.
			add { }
			remove { }
		}

		public event EventHandler<UIElementManagerEventArgs> PanelRemoved
		{
			// The handler is dropped here too.
			add { }
			remove { }
		}

		public UIDefinitionManager DefinitionManager { get; private set; }
		#endregion



	}
}
