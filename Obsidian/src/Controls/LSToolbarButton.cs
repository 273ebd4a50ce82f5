/*
 * Builds the definition of a toolbar button whose content names four bitmap files derived from one
 * icon base name. The definition's command is either the managed command or a wrapper around it
 * that supplies a parameter. Perspectives, style and tooltip fall back to defaults or to the
 * command's metadata, and the target toolbar is the type given as the generic argument.
 */
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.ToolBars;
using Obsidian.Events;
using Obsidian.Utils;
using ToolTip = System.Windows.Controls.ToolTip;

namespace Obsidian.Controls
{
    public class LSToolbarButton<IToolbarViewModel> : ToolBarButton<IToolbarViewModel>
    {
    
       /// <summary>
       /// These three static fields are shared by every instance and every CreateContent call, so
       /// changing one changes all icon paths built afterwards.
       /// </summary>
       public static string DefaultIconPath = "/Obsidian;component/Resources/";
       public static object DefaultStyleResourceKey = System.Windows.Controls.ToolBar.ButtonStyleKey;
       public static string DefaultFileExtension = ".bmp";

       /// <summary>
       /// With iconName "open", Icon becomes "/Obsidian;component/Resources/open.bmp" and OffIcon
       /// becomes ".../open_off.bmp"; OverIcon and PressedIcon get "_over" and "_pressed" the same
       /// way.
       /// </summary>
       public static object CreateContent(string name, string iconName)
       {
        return new ButtonContent
        {
         Name = name,
         Icon = DefaultIconPath + iconName + DefaultFileExtension,
         OffIcon = DefaultIconPath + iconName + "_off" + DefaultFileExtension,
         OverIcon = DefaultIconPath + iconName + "_over" + DefaultFileExtension,
         PressedIcon = DefaultIconPath + iconName + "_pressed" + DefaultFileExtension
        };
      }

      /// <summary>
      /// Holds a base name without folder or extension, because CreateContent adds both.
      /// </summary>
      public string Icon { get; set; }
      public string Name { get; set; }
      public object StyleResourceKey { get; set; }

      protected override ToolBarElementDefinition CreateElementDefinition(IManagedCommand cmd)
      {
         // When CommandParameter is set, the wrapper's lambda ignores its argument and calls
         // CommandParameter() instead. A null StyleResourceKey falls back to the WPF ToolBar
         // button style, and a null SupportedPerspectives shows the button in three perspective
         // types.
         var ret = new ToolBarButtonDefinition
         {
             Command = CommandParameter != null ? 
                       cmd.CreateCommandWrapper(o => CommandParameter(), null) : 
                       cmd, 
             Content = CreateContent(Name, Icon),
             OrderIndex = OrderIndex,
             SupportedPerspectives = SupportedPerspectives ?? new Types<ILightSaberPerspective, ILedPerspective, IPerspective>(),
             Style = (StyleResourceKey ?? DefaultStyleResourceKey),
             ToolTip = cmd.Metadata.GetValue<Obrivan.UIComposition.Commanding.ToolTip, string>(t => t.DisplayText),
             ToolBar  = typeof(IToolbarViewModel)
         };

         return ret;
      }

    }
}
