/*
 * Describes the application's user interface to the composition framework. Initialize registers a
 * text resource provider backed by the UserMessages resource file. GetCommands lists seven command
 * classes. GetPanels describes two main panels, two free elements, a connection button panel and
 * six dialogs, and GetToolBars describes one toolbar holding the connection button. Each Get
 * method builds a new collection per call. Perspective types limit where content appears: the
 * light saber panel appears only in the light saber perspective, the laser panel only in the LED
 * perspective, and the toolbar connection button in both.
 */
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Dialogs;
using Obrivan.UIComposition.Paneling;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.UIComposition.Resources;
using Obrivan.UIComposition.Resources.Providers;
using Obrivan.UIComposition.ToolBars;
using Obsidian.Commands;
using Obsidian.Events;
using Obsidian.Resources;
using Obrivan.Core;
using System.Reflection;
using Obsidian.UI.DeviceInformation;
using Obsidian.UI.LightSaber;
using Obsidian.UI.Laser;
using Obsidian.UI.FileExplorer;
using Obsidian.UI.LightSaberConfiguration;
using Obsidian.ToolbarElements.ConnectionButton;
using Obsidian.UI.LongOperation;
using Obsidian.UI.GenericDialog;
using Obsidian.UI.About;
using Obsidian.UI.WriteFilesOperation;
using Obsidian.UI.ColorConfig;
using System.Resources;
using Unity;

namespace Obsidian.Modules
{
  public class UIModule : ModuleBase
  {
    public UIModule(IUnityContainer container) : base(container) { }

    public override void Initialize()
    {
      base.Initialize();

      //Resources
      var textAssembly = typeof(UserMessages).Assembly;
      // The base name must match the embedded resource's full name in the assembly containing
      // UserMessages; otherwise ResourceManager throws MissingManifestResourceException when a
      // string is looked up. The provider is keyed "Text".
      var resProv = new ChainedResourceProviderCollection{
          {"Text", new ResxTextResourceProvider(new ResourceManager("Obsidian.Resources.UserMessages", textAssembly))}
      };

      resProv.RegisterAll(Container);
    }

    public override CommandDefinitionCollection GetCommands()
    {
       // Each entry pairs a command class with the interface it is declared under and receives the
       // container.
       var commands = new CommandDefinitionCollection()
       {
            new CommandDefinitionsFromClass<FileCommands, IFileCommands>(Container),
            new CommandDefinitionsFromClass<ApplicationCommands,IApplicationCommands>(Container),
            new CommandDefinitionsFromClass<LightSaberCommands,ILightSaberCommands>(Container),
            new CommandDefinitionsFromClass<DeviceCommands,IDeviceCommands>(Container),
            new CommandDefinitionsFromClass<HelpCommands,IHelpCommands>(Container),
            new CommandDefinitionsFromClass<LedCommands,ILedCommands>(Container),
            new CommandDefinitionsFromClass<LedMainCommands,ILedMainCommands>(Container)
       };

      return commands;
    }

    public override UIDefinitionCollection GetPanels()
    {
      // Generic arguments run in this order: view model interface, view model, view interface,
      // view. The nested collections group their definitions under the context types IUIParts and
      // IExtraToolbar. The dialog for IGenericDialog uses an interface without the ViewModel
      // suffix.
      var panels = new UIDefinitionCollection
      {
        {
            new ComplexPanelDefinition<ILightSaberViewModel, LightSaberViewModel, ILightSaberView, LightSaberView> { 
                // Restricting this panel to the light saber perspective keeps it out of the LED
                // perspective, where the laser panel below takes its place.
                SupportedPerspectives = new Types<ILightSaberPerspective>()
            }
        },
        {
            new ComplexPanelDefinition<ILaserViewModel, LaserViewModel, ILaserView, LaserView> { 
                SupportedPerspectives = new Types<ILedPerspective>()
            }
        },
    
        {
            new UIDefinitionCollection(Context: typeof (IUIParts))
            {
              {new FreeElementDefinition<IFileExplorerViewModel,FileExplorerViewModel,IFileExplorerView,FileExplorerView>()},
              {new FreeElementDefinition<ILightSaberConfigurationViewModel,LightSaberConfigurationViewModel,ILightSaberConfigurationView,LightSaberConfigurationView>()}
            }  
        },

        {
            new UIDefinitionCollection(Context: typeof (IExtraToolbar))
            {
              {new PanelDefinition<IConnectionButtonViewModel,ConnectionButtonViewModel,IConnectionButtonView,ConnectionButtonView>()}
            }
        },

        {
            new DialogDefinition<ILongOperationViewModel, LongOperationViewModel, ILongOperationView, LongOperationView>()
        },

        {
            new DialogDefinition<IGenericDialog, GenericDialogViewModel, IGenericDialogView, GenericDialogView>()
        },

        {
            new DialogDefinition<IDeviceInformationViewModel, DeviceInformationViewModel, IDeviceInformationView, DeviceInformationView>()
        },

        {
            new DialogDefinition<IAboutViewModel, AboutViewModel, IAboutView, AboutView>()
        },

        {
            new DialogDefinition<IWriteFilesOperationViewModel, WriteFilesOperationViewModel, IWriteFilesOperationView, WriteFilesOperationView>()
        },

        {
            new DialogDefinition<IColorConfigViewModel, ColorConfigViewModel, IColorConfigView, ColorConfigView>()
        }
        
      };

      return panels;
    }

    public override UIDefinitionCollection GetToolBars()
    {
      // The first entry declares the toolbar keyed by IToolbar. LSToolbarButton instances whose
      // type argument is IToolbar target that same key.
      var toolbars = new UIDefinitionCollection
      {
        {
          new ToolBarDefinition<IToolbar>()
        },
        {
          new ToolBarControlDefinition<IConnectionButtonViewModel,ConnectionButtonViewModel,IConnectionButtonView,ConnectionButtonView> { 
            // This must match the ToolBarDefinition key above for the control to land on that
            // toolbar. OrderIndex 100 sets its position among that toolbar's elements. The same
            // connection button types are also listed in GetPanels under IExtraToolbar.
            ToolBar = typeof (IToolbar),
            SupportedPerspectives = new Types<ILedPerspective,ILightSaberPerspective>(),
            OrderIndex = 100
          }
        }
      };

      return toolbars;
    }
  }
}
