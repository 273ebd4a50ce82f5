/*
 * Keeps a registry of keyboard shortcut definitions for commands and indexes it two ways: by a
 * unique command name in RegisteredCommands, and per context type by panel view-model type and
 * command in ContextShortcuts objects. RegisterShortcut resolves the command's name, rejects a
 * second command under a name already taken, adds the definition to both indexes and calls the
 * definition's Register. UnregisterShortcut reverses this. Registration and profile loading run
 * inside a disableShortcutBindingUpdate scope, and ShortcutsChanged is raised when such a scope
 * ends and the value then reads false. FreezeShortcuts snapshots the registry as DefaultProfile.
 * Deserialized profiles are relinked to live commands and pruned against that snapshot, and
 * LoadShortcuts replaces the shortcuts of known commands with a profile's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Obrivan.UIComposition;
using Unity;
using System.Windows;
using System.Linq.Expressions;
using Obrivan.UIComposition.Shortcuts;
using System.Reflection;
using Obrivan.Utils;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition.Commanding;

namespace Obrivan.UIComposition.Shortcuts
{
    public class ShortcutDefinitionManager
    {
        #region ContextShortcuts class - holds relations between commands and handler types.

        /// <summary>
        /// Index for one context type, mapping panel view-model type to command to the list of
        /// definitions for that pair; GetContext creates one per context key.
        /// </summary>
        internal class ContextShortcuts
        {
            public ContextShortcuts(Type context, UICommandManager cmdMgr,
                                    ShortcutDefinitionManager defMgr)
            {
                CommandManager = cmdMgr;
                DefinitionManager = defMgr;
                Context = context;
            }

            /// <summary>
            /// The outer key is the panel view-model type, with null stored under
            /// typeof(ContextShortcuts); Add does not check for duplicates, so registering a
            /// definition twice puts it in its list twice.
            /// </summary>
            readonly Dictionary<Type, Dictionary<ICommand, List<ShortcutDefinition>>> ShortcutDefinitions
                = new Dictionary<Type, Dictionary<ICommand, List<ShortcutDefinition>>>();


            public Type Context { get; private set; }

            public UICommandManager CommandManager { get; private set; }

            Dictionary<ICommand, List<ShortcutDefinition>> GetShortcutsByContainer(Type type)
            {
                // Dictionary keys cannot be null, so a null panel type is mapped to the
                // typeof(ContextShortcuts) key.
                type = type ?? typeof(ContextShortcuts);

                Dictionary<ICommand, List<ShortcutDefinition>> shorts;

                if (!ShortcutDefinitions.TryGetValue(type, out shorts))
                {
                    ShortcutDefinitions[type] = shorts = new Dictionary<ICommand, List<ShortcutDefinition>>();
                }

                return shorts;
            }

            /// <summary>
            /// Get-or-create, so even a lookup for an unknown panel and command pair leaves an
            /// empty list in the index.
            /// </summary>
            List<ShortcutDefinition> GetShortcutsByContainerAndCommand(Type type, ICommand command)
            {
                var cmdsToShortcuts = GetShortcutsByContainer(type);

                List<ShortcutDefinition> shorts;

                if (!cmdsToShortcuts.TryGetValue(command, out shorts))
                {
                    cmdsToShortcuts[command] = shorts = new List<ShortcutDefinition>();
                }

                return shorts;
            }

            public void RegisterShortcut(ShortcutDefinition sDef)
            {
                var cmdsToShortcuts = GetShortcutsByContainerAndCommand(sDef.PanelViewModel, sDef.Command);

                cmdsToShortcuts.Add(sDef);

                // The definition is stored before it is told which manager owns it.
                sDef.Register(DefinitionManager);
            }

            public IEnumerable<ShortcutDefinition> GetShortcutsByPanel(Type panelViewModel)
            {
                // Collects every command's list for the panel type and each type yielded by
                // GetAllInterfaces; Distinct drops definitions reached through more than one of
                // those types.
                return GetAllInterfaces(panelViewModel).SelectMany(GetShortcutsByContainer).SelectMany(v => v.Value).Distinct();
            }

            public static IEnumerable<Type> GetAllInterfaces(Type panelViewModel)
            {
                // The type itself comes first even when null, so a null panel yields a single
                // null, which GetShortcutsByContainer maps to the sentinel key.
                yield return panelViewModel;

                if (panelViewModel == null) yield break;

                var interfaces = panelViewModel.GetInterfaces();

                foreach (var @interface in interfaces)
                {
                    // For a generic interface, the open generic definition and its own interfaces
                    // are yielded before the constructed interface; for a panel implementing
                    // IList<int>, both IList<> and IList<int> are yielded. Base classes are not
                    // walked, and a type can be yielded more than once.
                    if (@interface.IsGenericType)
                    {
                        foreach (var v in GetAllInterfaces(@interface.GetGenericTypeDefinition()))
                            yield return v;
                    }

                    yield return @interface;
                }
            }

            public IEnumerable<ShortcutDefinition> GetAllShortcuts()
            {
                // Flattens all panels and commands with no Distinct, so a definition added twice
                // appears twice.
                return ShortcutDefinitions.Values.SelectMany(v => v.Values).SelectMany(v => v);
            }

            public IEnumerable<ShortcutDefinition> GetShortcutByCommand<TContainer, TCommand>(Expression<Func<TContainer, TCommand>> cmdName, Type panelViewModel)
                where TContainer : ICommandContainer
                where TCommand : ICommand
            {
                // The expression is resolved to a command instance through CommandManager; the
                // lookup then uses only the exact panel type, without walking interfaces.
                TCommand cmd = CommandManager.GetCommand(cmdName);

                return GetShortcutByCommandInsatnce(cmd, panelViewModel);
            }

            public void UnregisterShortcut(ShortcutDefinition sDef)
            {
                var cmdsToShortcuts = GetShortcutsByContainerAndCommand(sDef.PanelViewModel, sDef.Command);

                if (cmdsToShortcuts != null)
                {
                    // Removes only the first occurrence; the emptied list stays in the index.
                    cmdsToShortcuts.Remove(sDef);
                }
            }

            public IEnumerable<ShortcutDefinition> GetShortcutByCommandInsatnce(
                ICommand cmd, Type panelViewModel)
            {
                // Returns the stored list itself, so callers see later additions and removals.
                return GetShortcutsByContainerAndCommand(
                    panelViewModel, cmd);
            }

            public ShortcutDefinitionManager DefinitionManager { get; set; }
        }
        #endregion

        /// <summary>
        /// True while RegisterShortcut or LoadShortcuts is running, suppressing ShortcutsChanged
        /// until the outermost work finishes.
        /// </summary>
        readonly ScopedValue<bool> disableShortcutBindingUpdate;

        public ShortcutDefinitionManager(IUnityContainer unityContainer)
        {
            UnityContainer = unityContainer;

            this.disableShortcutBindingUpdate = new ScopedValue<bool>();

            disableShortcutBindingUpdate.OnScopeEnd += disableShortcutBindingUpdate_OnScopeEnd;
            
            this.Metadata.Owner = this;
            this.Metadata.Register(unityContainer);
        }

       public IUnityContainer UnityContainer { get; private set; }

       public string GetBindingDisplayName(IShortcutBinding binding)
       {
           binding = binding.AssertParameterNotNull("binding");
           
           if (binding.DisplayName != null)
               return binding.DisplayName;

           // Display name precedence: the binding's own DisplayName, then the NameGetter of
           // DefaultShortcutDisplayText metadata, then DefaultBindingName.
           var t = this.Metadata.GetValue<DefaultShortcutDisplayText, Func<IShortcutBinding, String>>(a => a.NameGetter, DefaultBindingName);

           return t(binding);
       }

       protected virtual string DefaultBindingName(IShortcutBinding shortcutBinding)
       {
           shortcutBinding = shortcutBinding.AssertParameterNotNull("shortcutBinding");

           return shortcutBinding.CreateDefaultDisplayName();
       }

       /// <summary>
       /// Context type to per-context index; a null context is stored under
       /// typeof(ContextShortcuts).
       /// </summary>
       readonly Dictionary<Type, ContextShortcuts> ShortcutContexts = new Dictionary<Type, ContextShortcuts>();



       ContextShortcuts GetContext(Type type)
       {
           ContextShortcuts container;

           Type actualType = type ?? typeof(ContextShortcuts);

           if (!ShortcutContexts.TryGetValue(actualType, out container))
           {
               // The new index keeps the original type as Context, which may be null, while the
               // dictionary key is the sentinel.
               container = ShortcutContexts[actualType] = new ContextShortcuts(type, CommandManager, this);
           }

           return container;
       }

       /// <summary>
       /// After unloading, the name entry is dropped once its command has no shortcuts left, so a
       /// later registration under that name may bind a different command.
       /// </summary>
       public void UnregisterShortcut(ShortcutDefinition definition)
       {
           definition = definition.AssertParameterNotNull("definition");

           UnloadShortcut(definition);

           var uniqueName = GetUniqueCommandName(definition.Command);

           RegisteredCommandShortcutInformation cmdInfo;

           if (RegisteredCommands.TryGetValue(uniqueName, out cmdInfo))
           {
               if (!cmdInfo.ShortcutsCollection.Any())
               {
                   RegisteredCommands.Remove(uniqueName);
               }
           }
       }

       /// <summary>
       /// Removes the definition from both indexes but keeps the name entry even when it empties;
       /// LoadShortcuts relies on this to keep the entry while swapping in a profile's shortcuts.
       /// </summary>
       void UnloadShortcut(ShortcutDefinition definition)
       {

           definition = definition.AssertParameterNotNull("definition");

           var uniqueName = GetUniqueCommandName(definition.Command);

           RegisteredCommandShortcutInformation cmdInfo;

           if (RegisteredCommands.TryGetValue(uniqueName, out cmdInfo))
           {
               cmdInfo.ShortcutsCollection.Remove(definition);
           }

           GetContext(definition.Context).UnregisterShortcut(definition);
       }

       public ShortcutDefinition RegisterShortcut<TContainer, TCommand>(Type context, Type panelViewModel, Expression<Func<TContainer, TCommand>> cmdName, IShortcutBinding shortcut)
                    where TContainer : ICommandContainer                    
                    where TCommand : ICommand    
       {
           // The command is resolved from the expression before registration, so an expression the
           // command manager cannot resolve fails here.
           var s = new ShortcutDefinition()
           {
               ShortcutBinding = shortcut,
               Command = CommandManager.GetCommand(cmdName),
               Context = context,
               PanelViewModel = panelViewModel                
           };

           RegisterShortcut(s);

           return s;

       }

       protected virtual string GetUniqueCommandName(ICommand cmd)
       {
            // Only IManagedCommand instances carry the metadata used for naming; any other command
            // is rejected with ArgumentException.
            IManagedCommand managedCmd = cmd as IManagedCommand;
            if (managedCmd == null)
                throw new ArgumentException("Only managed commands are supported.", "cmd");

            // Name precedence: UniqueName metadata, then the MainMenuOption menu path as a string,
            // then the command's ToString. A command without UniqueName but with a menu option is
            // keyed by its menu path.
            var uniqueName = managedCmd.Metadata.GetValue<UniqueName, string>(u => u.Name,
                                                                 null);

            if (uniqueName == null)
            {
                uniqueName = managedCmd.Metadata.GetValue<MainMenuOption, string>(m => m.MenuPath.ToString(), 
                                                 null) ?? managedCmd.ToString();
            }

            return uniqueName;
       }

       public void RegisterShortcut(ShortcutDefinition definition)
       {
           definition = definition.AssertParameterNotNull("definition");

           using (this.disableShortcutBindingUpdate.BeginValueScope(true))
           {
               var commandName = this.GetUniqueCommandName(definition.Command);

               var shortcutBinding = definition.ShortcutBinding;

               
               // Bindings that implement IUnityShortcutBinding get this manager's container before
               // they are stored.
               shortcutBinding.IfIs<IUnityShortcutBinding, IUnityContainer>(a => a.UnityContainer = UnityContainer, null);
               

               RegisteredCommandShortcutInformation cmdInfo;

               // The same name bound to a different command instance throws; the same instance
               // simply gains another definition.
               if (RegisteredCommands.TryGetValue(commandName, out cmdInfo)
                   && cmdInfo.Command != definition.Command)
               {
                   throw new ShortcutManagerException("A command with that name has already been registered");
               }

               if (cmdInfo == null)
               {
                   RegisteredCommands.Add(commandName,
                                          cmdInfo =
                                          new RegisteredCommandShortcutInformation(definition.Command, commandName, this));
               }

               cmdInfo.ShortcutsCollection.Add(definition);

               // The context index is updated only after the name entry exists, so both indexes
               // hold the definition when the scope ends.
               GetContext(definition.Context).RegisterShortcut(definition);
           }

       }

       /// <summary>
       /// Returns every definition in the context across all panels and commands.
       /// </summary>
       public IEnumerable<ShortcutDefinition> GetShortcutsByContext(Type context)
       {
           return GetContext(context).GetAllShortcuts();
       }

       public IEnumerable<ShortcutDefinition> GetShortcutsByPanel(Type context, Type panelViewModel)
       {
           return GetContext(context).GetShortcutsByPanel(panelViewModel);
       }

       public IEnumerable<ShortcutDefinition> GetShortcutByCommandInstance(Type context, Type panelViewModel, ICommand cmd)
       {
            var contextContainer = GetContext(context);
            // Unlike GetShortcutsByPanel, this queries each type from GetAllInterfaces for the
            // single command and applies no Distinct; each query also leaves an empty list for
            // pairs not seen before.
            return ContextShortcuts.GetAllInterfaces(panelViewModel).SelectMany(@interface => contextContainer.GetShortcutByCommandInsatnce(cmd, @interface));
       }

       public IEnumerable<ShortcutDefinition> GetShortcutByCommand<TContainer, TCommand>(Type context, Type panelViewModel, Expression<Func<TContainer, TCommand>> commandName)
           where TContainer : ICommandContainer
           where TCommand : ICommand
       {
           // Uses the exact panel type only, through the context index's expression lookup.
           return GetContext(context).GetShortcutByCommand(commandName, panelViewModel);
       }


        #region MetadataOwner Members

        /// <summary>
        /// Must be set before registering by expression, since GetContext passes it to new context
        /// indexes and RegisterShortcut uses it to resolve commands.
        /// </summary>
        public UICommandManager CommandManager { get; set; }

       MetadataCollection metadata = new MetadataCollection();
       public MetadataCollection Metadata
       {
           get
           {
               return metadata;
           }
           set
           {
               // A null assignment is replaced by an empty collection, so Metadata never returns
               // null.
               metadata = value ?? new MetadataCollection();
           }
       }
        #endregion
               
        /// <summary>
        /// Unique command name, as produced by GetUniqueCommandName, to that command's registered
        /// shortcut information.
        /// </summary>
        readonly Dictionary<string, RegisteredCommandShortcutInformation> RegisteredCommands = new Dictionary<string, RegisteredCommandShortcutInformation>();
        
        /// <summary>
        /// Gets an enumerable that wraps a dictionary of all registered commands information.
        /// </summary>
        public IEnumerable<RegisteredCommandShortcutInformation> CommandShortcutInformation
        {
            get { return RegisteredCommands.Values; }
        }

        /// <summary>
        /// Called when shortcut binding updates have been disabled for the manager and the state is changing back to allow
        /// the binding update.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="e"></param>
        private void disableShortcutBindingUpdate_OnScopeEnd(object owner, ScopeChangedEventArgs<bool> e)
        {
            // The event is raised only when the value reads false after the scope ends.
            if (!disableShortcutBindingUpdate.Value)
            {
                if (ShortcutsChanged != null)
                {
                    ShortcutsChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the shortcuts are ready to be updated in the gui
        /// </summary>
        public event EventHandler ShortcutsChanged;

        ShortcutProfile _DefaultProfile;

        public ShortcutProfile DefaultProfile
        {
            get
            {
                // The first read freezes the registry if FreezeShortcuts has not run;
                // registrations made afterwards are not reflected until FreezeShortcuts is called
                // again.
                if (_DefaultProfile == null)
                    this.FreezeShortcuts();

                return _DefaultProfile;
            }
        }

        public ShortcutProfile DeserializeProfile(TextReader data)
        {
            // Each loaded entry whose name is registered is relinked to the live command, and its
            // shortcuts get this manager; entries with unknown names stay unlinked.
            ShortcutProfile loadedProfile = ShortcutProfile.Load(data);
            

            loadedProfile.CommandInformation.ForEach(s =>
                                                         {
                                                             RegisteredCommandShortcutInformation definition = RegisteredCommands.GetValueOrDefault(s.CommandName);

                                                             if (definition == null)
                                                                 return;

                                                             s.Command = definition.Command;

                                                             s.Shortcuts.EmptyIfNull().ForEach(sd => sd.DefinitionManager = this);
                                                         });

                // Reading DefaultProfile here may freeze the registry as it stands at this moment.
                loadedProfile.PruneDeadShortcuts(DefaultProfile);

            return loadedProfile;
        }

        public void SerializeProfile(ShortcutProfile profile, TextWriter data)
        {
            profile = profile.AssertParameterNotNull("profile");
            data = data.AssertParameterNotNull("data");
            
            profile.Save(data);
        }
        
        public void FreezeShortcuts()
        {
            // The snapshot holds clones of each registered entry rather than the live entries, and
            // replaces any earlier default profile.
            _DefaultProfile = new ShortcutProfile(true)
            {
                Name = "Default Profile",
                CommandInformation =  new RegisteredCommandShortcutInformationCollection(RegisteredCommands.Values.Select(v => v.Clone()).ToList())
            };
        }

        public void LoadShortcuts(ShortcutProfile shortcutProfile)
        {
            // Profile entries whose names are not registered are skipped; registered commands that
            // the profile does not mention keep their current shortcuts.
            shortcutProfile = shortcutProfile.AssertParameterNotNull("shortcutProfile");

            using (this.disableShortcutBindingUpdate.BeginValueScope(true))
            {
                foreach (var profileItem in shortcutProfile.CommandInformation)
                {
                    RegisteredCommandShortcutInformation cmdInfo;

                    if (!RegisteredCommands.TryGetValue(profileItem.CommandName, out cmdInfo))
                    {
                        continue;
                    }

                    // remove existing shortcuts definitions
                    cmdInfo.Shortcuts.ToList().ForEach(this.UnloadShortcut);
                    // A null shortcut list is treated as empty; each RegisterShortcut call opens
                    // its own scope inside the outer one.
                    profileItem.Shortcuts.EmptyIfNull().ForEach(this.RegisterShortcut);

                }
            }
        }
    }
}
