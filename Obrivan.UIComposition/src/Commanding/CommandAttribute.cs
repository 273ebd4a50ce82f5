/*
 * Marks a property with the interface type that holds its command, an optional command name and an
 * optional alias source parameter type. The values are set only through the constructors.
 */
using System;

namespace Obrivan.UIComposition.Commanding
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CommandAttribute : Attribute
	{
		/// <summary>
		/// Leaves both CommandName and AliasSourceParameter null.
		/// </summary>
		public CommandAttribute(Type commandContainerInterface)
			: this(commandContainerInterface, null, null) { }

		/// <summary>
		/// Leaves CommandName null but still sets AliasSourceParameter.
		/// </summary>
		public CommandAttribute(Type commandContainerInterface, Type aliasSourceParameter)
			: this(commandContainerInterface, null, aliasSourceParameter) { }

		public CommandAttribute(Type commandContainerInterface, string commandName, Type aliasSourceParameter)
		{
			CommandContainerInterface = commandContainerInterface;
			CommandName = commandName;
			AliasSourceParameter = aliasSourceParameter;
		}

		public Type CommandContainerInterface
		{
			get { return commandContainerIface; }
			private set { commandContainerIface = value; }
		}
		Type commandContainerIface;

		public string CommandName
		{
			get { return commandName; }
			private set { commandName = value; }
		}
		string commandName;

		public Type AliasSourceParameter
		{
			get { return aliasSourceParameter; }
			private set { aliasSourceParameter = value; }
		}
		Type aliasSourceParameter;
	}
}
