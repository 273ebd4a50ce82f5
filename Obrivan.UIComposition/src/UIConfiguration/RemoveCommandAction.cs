/*
 * Removes a command from the UICommandManager resolved at run time. FromCommand takes the name
 * from the command's UniqueName metadata, so the action refers to the command only by that name.
 */
using Unity;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;
using System.Xml.Serialization;
namespace Obrivan.UIComposition.UIConfiguration
{
    public class RemoveCommandAction : IUIConfigAction
    {
        public string UniqueName { get; set; }

        public static RemoveCommandAction FromCommand(IManagedCommand cmd)
        {
            return new RemoveCommandAction()
            {
                UniqueName = cmd.AssertParameterNotNull("cmd").Metadata.GetValue<Commanding.UniqueName, string>(a => a.Name),
            };
        }

        #region IUIConfigAction Members

        public void Run(Unity.IUnityContainer unityContainer)
        {
            unityContainer = unityContainer.AssertParameterNotNull("unityContainer");
            var cmdManager = unityContainer.Resolve<UICommandManager>();

            // The name is looked up as a one-item sequence; if nothing is found, or the match is
            // not an IManagedCommand, Run does nothing.
            var command = cmdManager.GetCommandByName(this.UniqueName.ToEnumerable()) as IManagedCommand;
            if (command != null)
            {
                cmdManager.UnregisterCommand(command);
            }
        }

        #endregion
    }
}
