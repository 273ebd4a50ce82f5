/*
 * Fills each property marked with CommandAttribute on an object with a command from the resolved
 * UICommandManager. There are two routes to the same result: ReflectionInit sets the properties at
 * runtime through PropertyInfo. FastInit emits IL into a caller-supplied ILGenerator that performs
 * the lookup and assignment when the generated code runs. Both routes take the property list from
 * GetPropertyCommands. Both swap in an alias command when the attribute names an alias source
 * type. Both wrap the result in a MultiAdaptedCommand when the property's type derives from
 * MultiAdaptedCommand and the object implements ICommandAdapterOwner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.CAL.Services;
using Obrivan.Utils;

using Unity;
using Obrivan.UIComposition.ContextMenus;

namespace Obrivan.UIComposition.Commanding
{
    public class CommandInitProvider : IObjectInitializer
    {
        /// <summary>
        /// Generic method definition; FastInit closes it per property with the container interface
        /// and the property's type before emitting the call.
        /// </summary>
        private readonly MethodInfo getCommmandMethod = typeof (UICommandManager).GetMethod("GetCommand");
        /// <summary>
        /// Picks the static generic Resolve helper, so it must be closed with
        /// MakeGenericMethod before it is emitted.
        /// </summary>
        private readonly MethodInfo resolveGenericMethod = typeof(UnityResolver).GetMethod("Resolve");
        /// <summary>
        /// Passed to SetValue as the index arguments, since command properties are not indexers.
        /// </summary>
        private readonly object[] empty = new object[0];

        #region IObjectInitializer Members

        public void ReflectionInit(object valueToInit, Type type, IUnityContainer unityContainer)
        {
            unityContainer.AssertParameterNotNull("unityContainer");

            var commandManager = unityContainer.Resolve<UICommandManager>();
            foreach (var cmdInfo in GetPropertyCommands(type))
            {
                // The command is looked up by the name the manager derives from the container
                // interface and its property.
                var cmd = commandManager.GetCommandByName(new[] {commandManager.GetCommandName(cmdInfo.CmdInterface, cmdInfo.CmdInterfaceProp)});
                var managedCmd = cmd as IManagedCommand;
                // Aliasing needs an IManagedCommand, so a plain command is assigned unchanged even
                // when an alias source is set.
                if(cmdInfo.CmdAliasSource != null && managedCmd != null)
                {
                    cmd = commandManager.GetCommandAlias(managedCmd, cmdInfo.CmdAliasSource);
                    managedCmd = cmd as IManagedCommand;
                }

                var commandAdapterOwner = valueToInit as ICommandAdapterOwner;
                // All three conditions must hold; otherwise the possibly aliased command is
                // assigned as it is, which requires the property's type to accept it.
                if (cmdInfo.IsMultiAdaptedCommand && commandAdapterOwner != null && managedCmd != null)
                {
                    cmd = MultiAdaptedCommand.CreateMultiAdaptedCommand(managedCmd, commandAdapterOwner.CommandAdapter);
                }

                cmdInfo.PropertyInfo.SetValue(valueToInit, cmd, empty);
            }
        }

        /// <summary>
        /// The emitted sequence leaves the target object on the stack beneath the command, so the
        /// final setter call can consume both.
        /// </summary>
        public void FastInit(LocalBuilder objectVar, ILGenerator il, LocalBuilder unityContainerVar)
        {
            objectVar.AssertParameterNotNull("objectVar");
            il.AssertParameterNotNull("il");
            unityContainerVar.AssertParameterNotNull("unityContainerVar");


            Type type = objectVar.LocalType;
            bool isCommandAdapterOwner = typeof(ICommandAdapterOwner).IsAssignableFrom(type);
            var commandAdapterGetter = ReflectionUtils.GetPropertyInfo<ICommandAdapterOwner, ICommandAdapter>(_ => _.CommandAdapter).GetGetMethod();
            var createMultiAdaptedMethod = ReflectionUtils.GetMethodInfo<IManagedCommand, ICommandAdapter, MultiAdaptedCommand>((c, a) => MultiAdaptedCommand.CreateMultiAdaptedCommand(c, a));
            var getCommandAlias = ReflectionUtils.GetMethodInfo<UICommandManager, IManagedCommand, Type, IManagedCommand>((_, c, s) => _.GetCommandAlias(c, s));
            

            foreach (var cmdInfo in GetPropertyCommands(type))
            {

                LocalBuilder cmdInterf = CommandContainerOverrideClassCreator.BuildCommandLambda(il, cmdInfo.CmdInterfaceProp);

                // Pushed first so it is still on the stack, under the command, when the property
                // setter is called at the end.
                il.Emit(OpCodes.Ldloc, objectVar);
                il.Emit(OpCodes.Ldloc, unityContainerVar);

                il.Emit(OpCodes.Call, resolveGenericMethod.MakeGenericMethod(typeof(UICommandManager)));
                if(cmdInfo.CmdAliasSource != null)
                {
                    // Keeps a second copy of the manager as the receiver for GetCommandAlias,
                    // because the GetCommand call consumes the first.
                    il.Emit(OpCodes.Dup);
                }

                // The local from BuildCommandLambda is GetCommand's only argument.
                il.Emit(OpCodes.Ldloc, cmdInterf);
                il.Emit(OpCodes.Callvirt, getCommmandMethod.MakeGenericMethod(new[] { cmdInfo.CmdInterface, cmdInfo.CmdInterfaceProp.PropertyType }));

                if(cmdInfo.CmdAliasSource != null)
                {
                    // Ldtoken and GetTypeFromHandle together load the alias source Type object,
                    // the second argument of GetCommandAlias.
                    il.Emit(OpCodes.Ldtoken, cmdInfo.CmdAliasSource);
                    il.Emit(OpCodes.Call, ReflectionUtils.GetMethodInfo<RuntimeTypeHandle, Type>(r => Type.GetTypeFromHandle(r)));
                    il.Emit(OpCodes.Callvirt, getCommandAlias);
                }

                if (isCommandAdapterOwner && cmdInfo.IsMultiAdaptedCommand)
                {
                    
                    // Stack is now object, command; this adds the object's CommandAdapter as the
                    // second argument to CreateMultiAdaptedCommand.
                    il.Emit(OpCodes.Ldloc, objectVar);
                    il.Emit(OpCodes.Callvirt, commandAdapterGetter);

                    il.Emit(OpCodes.Call, createMultiAdaptedMethod);
                }
                
                // GetSetMethod(true) also returns non-public setters, matching the NonPublic
                // binding used when the properties were found.
                il.Emit(OpCodes.Callvirt, cmdInfo.PropertyInfo.GetSetMethod(true));
            }
        }

        #endregion

        /// <summary>
        /// Considers public and non-public instance properties and keeps only those with a
        /// CommandAttribute.
        /// </summary>
        private static IEnumerable<CmdPropertyInfo> GetPropertyCommands(Type type)
        {
            return
                from a in from pi in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                          select new {pi, cmdAttr = ReflectionUtils.GetCustomAttribute<CommandAttribute>(pi)}
                where a.cmdAttr != null
                select new CmdPropertyInfo
                           {
                               PropertyInfo = a.pi,
                               CmdInterface = a.cmdAttr.CommandContainerInterface,
                               CmdInterfaceProp = a.cmdAttr.CommandContainerInterface.GetProperty(a.cmdAttr.CommandName ?? a.pi.Name),
                               CmdAliasSource = a.cmdAttr.AliasSourceParameter,
                               IsMultiAdaptedCommand = typeof (MultiAdaptedCommand).IsAssignableFrom(a.pi.PropertyType)
                           };
        }
        
        private class CmdPropertyInfo
        {
            public PropertyInfo PropertyInfo { get; set; }
            public Type CmdInterface { get; set; }
            public PropertyInfo CmdInterfaceProp { get; set; }
            public bool IsMultiAdaptedCommand { get; set; }
            public Type CmdAliasSource { get; set; }
        }      
    }
}
