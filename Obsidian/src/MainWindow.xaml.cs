/*
 * Builds the main window shell in two steps: the constructor stores the Unity container and loads
 * the XAML, and InitializeShell then resolves the view model, creates the panel, shortcut, menu
 * and toolbar managers and attaches them to named XAML elements. InitializeShell therefore needs
 * the container set and InitializeComponent already run. The device manager receives the window
 * once its source is initialized, and is shut down when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Composite.UnityExtensions;
using Unity;
using Obrivan.UIComposition;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition.Paneling;
using Obrivan.UIComposition.Shortcuts;
using Obrivan.UIComposition.ToolBars;
using Obsidian.Services;
namespace Obsidian {
	public partial class MainWindow : Window {

		public void InitializeShell() {
			// The same view model instance serves as both the binding context and the ViewModel
			// property.
			this.DataContext = this.ViewModel = UnityContainer.Resolve<MainWindowViewModel>();

			this.ViewModel.ContainerManager=
			this.ContainerManager = new GridPanelContainerManager(UnityContainer.Resolve<UIDefinitionManager>(), null);
			
			this.ViewModel.ShortcutManager=
			this.ShortcutManager = new ShortcutManager(UnityContainer.Resolve<ShortcutDefinitionManager>(), null, null);
			ShortcutManager.Attach(this);

			this.MenuManager = new MenuManager(UnityContainer.Resolve<MenuDefinitionManager>(), null);
			// The menu manager takes ContainerManager, so the container manager has to be created
			// first.
			this.MenuManager.Attach(this.menu, ContainerManager);

			this.ViewModel.ToolbarManager=
			this.ToolbarManager = new ToolBarManager(ContainerManager.DefinitionManager, null);
			this.ToolbarManager.AttachToContainer(this.toolbarTray);
			
			this.ContainerManager.AttachToContainer(this.grid);

			// The extra toolbar row shows the elements defined for IExtraToolbar (the connection button).
			var extraToolbarManager = new FreeUIElementManager(UnityContainer.Resolve<UIDefinitionManager>(), typeof(Modules.IExtraToolbar));
			foreach (var definition in extraToolbarManager.DefinitionManager.GetDefinitionsByContext(typeof(Modules.IExtraToolbar)))
				this.extraToolbar.Children.Add((UIElement)extraToolbarManager.GetUIElementRuntimeInfo(definition).View);



			// Called last, after every manager is attached and the extra toolbar is filled.
			this.ViewModel.OnShellInitialized();
		}

		protected override void OnSourceInitialized(EventArgs e) {
			this.UnityContainer.Resolve<DeviceManager>().Initialize(this);
			base.OnSourceInitialized(e);
		}

		public IUnityContainer UnityContainer { get; set; }

		public GridPanelContainerManager ContainerManager { get; set; }

		internal MainWindowViewModel ViewModel { get; set; }


		public ShortcutManager ShortcutManager {
			get;
			set;
		}

		public ToolBarManager ToolbarManager {
			get;
			set;
		}


		public MainWindow(IUnityContainer unity) {
			this.UnityContainer = unity;
			InitializeComponent();
		}

		public MenuManager MenuManager {
			get;
			set;
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			Properties.Settings.Default.Save();
			// Blocks closing for at most 100 ms; if shutdown is still running, the window closes
			// anyway.
			this.UnityContainer.Resolve<DeviceManager>().Shutdown().Wait(100);
			base.OnClosing(e);
		}
	}
}
