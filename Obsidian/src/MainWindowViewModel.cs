/*
 * Serves as the main window's view model, holding the window title, the selected device's serial
 * number, label and connected flag, the toolbar, shortcut and panel managers, three selections and
 * the device connection command. The constructor passes the new instance to an initialization
 * service. Methods tagged with [Handles] rewrite the bindable properties when the perspective,
 * solution or device selection changes or a solution-changed event arrives. Each bindable
 * property's setter calls the base SetProperty with a PropertyChangedEventArgs that the static
 * constructor builds once.
 */
using System.ComponentModel;
using System.Windows;
using System.Linq.Expressions;
using System;
using Obrivan.CAL.Services;
using Obrivan.CAL.Selection;
using Obrivan.Core;
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Shortcuts;
using Obrivan.UIComposition.ToolBars;
using Obrivan.Utils;
using Unity;
using Obsidian.Commands;
using Obsidian.Events;
using Obsidian.Resources;
using Obsidian.Services.Devices;
using Obsidian.Solution;
using Expr = System.Linq.Expressions.Expression;
using Obsidian.Services;

namespace Obsidian
{
    public class MainWindowViewModel : ObservableObject
    {
        #region Private Members

        private string _Title;
        public static PropertyChangedEventArgs TitleEventArgs;

        private string _SerialNumber;
        public static PropertyChangedEventArgs SerialNumberEventArgs;

        private bool _IsDeviceConnected;
        public static PropertyChangedEventArgs IsDeviceConnectedEventArgs;

        private string _DeviceName;
        public static PropertyChangedEventArgs DeviceNameEventArgs;

        /// <summary>
        /// Builds one PropertyChangedEventArgs for each notifying property by wrapping its getter
        /// in an expression of the form _ =&gt; _.Property and passing that to
        /// GetPropertyChangedEventArgs. The setters below then reuse these four static instances
        /// instead of creating arguments on every change.
        /// </summary>
        static MainWindowViewModel()
        {
            // The getter is looked up by its accessor name, such as get_Title with no parameters.
            // If a property is renamed without updating this string, GetMethod returns null,
            // Expression.Property throws, and the type initializer fails.
            ParameterExpression parameter = Expr.Parameter(typeof(MainWindowViewModel), "_");
            TitleEventArgs = Expr.Lambda<Func<MainWindowViewModel, string>>(Expr.Property(parameter,
                (typeof(MainWindowViewModel)).GetMethod("get_Title", new Type[0])), parameter).GetPropertyChangedEventArgs();

            parameter = Expr.Parameter(typeof(MainWindowViewModel), "_");
            SerialNumberEventArgs = Expr.Lambda<Func<MainWindowViewModel, string>>(Expr.Property(parameter,
                (typeof(MainWindowViewModel)).GetMethod("get_SerialNumber", new Type[0])), parameter).GetPropertyChangedEventArgs();

            parameter = Expr.Parameter(typeof(MainWindowViewModel), "_");
            IsDeviceConnectedEventArgs = Expr.Lambda<Func<MainWindowViewModel, bool>>(Expr.Property(parameter,
                (typeof(MainWindowViewModel)).GetMethod("get_IsDeviceConnected", new Type[0])), parameter).GetPropertyChangedEventArgs();

            parameter = Expr.Parameter(typeof(MainWindowViewModel), "_");
            DeviceNameEventArgs = Expr.Lambda<Func<MainWindowViewModel, string>>(Expr.Property(parameter,
                (typeof(MainWindowViewModel)).GetMethod("get_DeviceName", new Type[0])), parameter).GetPropertyChangedEventArgs();
        }

        #endregion

        public App App
        {
            get
            {
                // Returns null when there is no current application or when it is not an App,
                // because of the as cast.
                return System.Windows.Application.Current as App;
            }
        }

        /// <summary>
        /// The container, managers, selections and command below have public setters and are never
        /// assigned in this class. They stay null unless set from outside before the handlers that
        /// use them run.
        /// </summary>
        public MainWindowViewModel(IObjectInitializationService initSvc)
        {
            initSvc.Initialize(this);
        }

        private GridPanelContainerManager _containerManager;
        public GridPanelContainerManager ContainerManager
        {
            get { return _containerManager; }
            set { _containerManager = value; }
        }


        private IUnityContainer _Container;
        [Service]
        public IUnityContainer Container
        {
            get { return _Container; }
            set { _Container = value; }
        }

        /// <summary>
        /// Requires SelectedPerspective and ContainerManager to be set already. The generic
        /// RegisterInstance call registers ContainerManager under its declared type
        /// GridPanelContainerManager, so later resolves of that type return this same instance.
        /// </summary>
        internal void OnShellInitialized()
        {
            SelectedPerspective.Value = typeof(ILightSaberPerspective);
            Container.RegisterInstance(ContainerManager);
        }

        #region Shortcut Management

        private ShortcutManager _shortcutManager;
        public ShortcutManager ShortcutManager
        {
            get { return _shortcutManager; }
            set { _shortcutManager = value; }
        }

        #endregion

        #region Toolbar Management

        private ToolBarManager _toolbarManager;
        public ToolBarManager ToolbarManager
        {
            get { return _toolbarManager; }
            set { _toolbarManager = value; }
        }

        #endregion

        #region Selection

        private SelectedPerspective _selectedPerspective;
        [Selection]
        public SelectedPerspective SelectedPerspective
        {
            get { return _selectedPerspective; }
            set { _selectedPerspective = value; }
        }

        private SelectedSolution _selectedSolution;
        [Selection]
        public SelectedSolution SelectedSolution
        {
            get { return _selectedSolution; }
            set { _selectedSolution = value; }
        }

        private SelectedDevice _selectedDevice;
        [Selection]
        public SelectedDevice SelectedDevice
        {
            get { return _selectedDevice; }
            set { _selectedDevice = value; }
        }

        #endregion 

        #region Event Handling

        [Handles(typeof(SelectedPerspective))]
        public void OnSelectedPerspectiveChanged()
        {
            // The chained assignment sets the container manager's perspective first, then gives
            // the toolbar manager that same value, so both follow the selected perspective. Both
            // managers must be non-null here.
            ToolbarManager.CurrentPerspective = ContainerManager.CurrentPerspective = SelectedPerspective.Value;
        }

        #endregion


        // Event handler for the Solution Changed Event 
        // This handler catches the current open Solution and Updates the Title Bar with its name 
        [Handles(typeof(SolutionChangedEvent))]
        public void OnSolutionChangedEvent()
        {
            // Set the Title of the Program Window - which includes the Solution name 
            Title = UserMessages.MainWindowTitle.FormatStr((SelectedSolution.Value.FileName ?? UserMessages.UnsavedConfigurationFileLabel), "*");
        }

        // Handles the Event raised when a New Solution is opened 
        [Handles(typeof(SelectedSolution))]
        public void OnSelectedSolutionChanged()
        {
            // Set the Title of the Program Window - since the Solution that is opened will change the Title
            Title = UserMessages.MainWindowTitle.FormatStr((SelectedSolution.Value.FileName ?? UserMessages.UnsavedConfigurationFileLabel), "");
        }

        // This is another event handler - but this one catches the selected Device 
        [Handles(typeof(SelectedDevice))]
        public void OnSelectedDeviceChanged()
        {
            // If a Device is selected put its serial number in the Main Window
            // with the matching label 
            SerialNumber = SelectedDevice.Value.IfNotNull(b => b.SerialNumber);
            // Chooses the label by runtime type: an LedDevice gets the LED label, and any other
            // device gets the serial-number label. For example, selecting an LedDevice shows the
            // LED label next to its serial number.
            DeviceName = SelectedDevice.Value.IfNotNull(b => (b as LedDevice) != null ? UserMessages.LedMainWindowLabel : UserMessages.SerialNumberMainWindowLabel);
            // The connected flag copies HasSelection from the device selection, so it is true
            // whenever a device is selected; no separate connection check is made here.
            IsDeviceConnected = SelectedDevice.HasSelection;
        }

        #region General Window

        // Here is the Title Property 
        public string Title
        {
            get { return _Title; }
            set
            {
                // Passes the cached TitleEventArgs to the base class. The title text itself is
                // built by the solution handlers from MainWindowTitle, using the file name, or the
                // unsaved-configuration label when FileName is null. The second argument is "*"
                // after a solution-changed event and empty after a new solution is selected.
                base.SetProperty<string>(ref _Title, value, TitleEventArgs);
            }
        }


        #endregion

        #region Device Section

        // Here is a property: IsDeviceConnected
        public bool IsDeviceConnected
        {
            get { return this._IsDeviceConnected; }
            set
            {
                // Follows the same pattern with a bool field. Because the value comes from
                // HasSelection, it changes each time a device is selected or the selection is
                // cleared.
                base.SetProperty<bool>(ref _IsDeviceConnected, value, IsDeviceConnectedEventArgs);
            }
        }

        private IManagedCommand _Connection;
        /// <summary>
        /// The Command attribute names IDeviceCommands; this class only stores the command and
        /// never assigns or runs it.
        /// </summary>
        [Command(typeof(IDeviceCommands))]
        public IManagedCommand DeviceConnection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }

        public object ConnectionButtonImages
        {
            get
            {
                // Each read creates a new anonymous object holding four pack resource paths for
                // the connection button states. Since the declared return type is object, callers
                // can reach these members only by name, not through static typing.
                return new
                {
                    ConnectedImage = "/Obsidian;component/Resources/LS.bmp",
                    NotConnectedImage = "/Obsidian;component/Resources/LS_off.bmp",
                    HoverImage = "/Obsidian;component/Resources/LS_over.bmp",
                    PressedImage = "/Obsidian;component/Resources/LS_pressed.bmp"
                };
            }
        }

        // Here is the Serial Number shown in the main window 
        // when connected to a device 
        public string SerialNumber
        {
            get { return this._SerialNumber; }
            set
            {
                // Set only from OnSelectedDeviceChanged in this class, using the selected device's
                // SerialNumber.
                base.SetProperty<string>(ref _SerialNumber, value, SerialNumberEventArgs);
            }
        }


        // Here is the Device Name - the Serial Number label for regular devices, 
        // the LED label for LED devices 
        public string DeviceName
        {
            get { return this._DeviceName; }
            set
            {
                // Written only from OnSelectedDeviceChanged, alongside SerialNumber and
                // IsDeviceConnected, so all three change together when the device selection
                // changes.
                base.SetProperty<string>(ref _DeviceName, value, DeviceNameEventArgs);
            }
        }


        #endregion
    }
}
