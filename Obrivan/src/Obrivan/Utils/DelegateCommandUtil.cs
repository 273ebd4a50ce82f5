/*
 * Calls a public RaiseCanExecuteChanged method on an ICommand whose concrete type has one, without
 * a compile-time reference to that type. For each concrete type it emits a small dynamic method
 * that casts the command and invokes the method. It caches the resulting delegate by type and
 * reuses it on later calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Windows.Input;
using Obrivan.Core.Resources;

namespace Obrivan.Utils
{
    /// <summary>
	/// Helper methods for corlib\presentationframework commands. 
	/// </summary>
	public static class DelegateCommandUtil
	{
        static readonly Dictionary<Type, Action<ICommand>> RaiseActionCache = new Dictionary<Type, Action<ICommand>>();

		/// <summary>
		/// Wrapper around protected RaiseCanExecuteChanged
		/// for closed dynamic methods generated via IL emit
		/// </summary>
		public static void RaiseCanExecuteChanged(this ICommand cmd)
		{
            Type commandType = cmd.AssertNotNull(ErrorMessages.CommandCannotBeNull).GetType();

			Action<ICommand> raiseAction;

			if (!RaiseActionCache.TryGetValue(commandType, out raiseAction))
			{
				DynamicMethod dm = new DynamicMethod("DM", typeof(void), new[] { typeof(ICommand) });
				ILGenerator il = dm.GetILGenerator();
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Castclass, commandType);
				// GetMethod returns null when the type has no such public method, and emitting a
				// null method throws.
				il.Emit(OpCodes.Callvirt, commandType.GetMethod("RaiseCanExecuteChanged"));
				il.Emit(OpCodes.Ret);
				// Caching means IL is generated only once per command type.
				raiseAction = RaiseActionCache[commandType]
								   = (Action<ICommand>)dm.CreateDelegate(typeof(Action<ICommand>));
			}
			raiseAction(cmd);
		}
	}
}
