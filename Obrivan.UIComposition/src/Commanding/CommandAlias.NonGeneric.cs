/*
 * Links an extra command to its owner managed command: when the owner is registered, it builds a
 * wrapper command from the owner and registers that wrapper as an alias with the UICommandManager
 * taken from the container. The wrapper has a fixed parameter and an optional extra can-execute
 * check, both compiled from expressions. It is built once and kept in registeredCommandAlias, so
 * later registrations register the same instance again. Overridden unregisters that kept wrapper.
 */
using System;
using System.Linq.Expressions;
using Unity;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
	public class CommandAlias : IDefinitionMetadata, ICloneable
	{
		public CommandAlias()
		{
			Metadata = new MetadataCollection();
		}

		public MetadataCollection Metadata
		{
			get { return metadata; }
			set { metadata = value; }
		}
		MetadataCollection metadata;

		public Expression<Func<object>> CommandParameter
		{
			get { return commandParam; }
			set { commandParam = value; }
		}
		Expression<Func<object>> commandParam;

		public Expression<Func<object, bool>> CanExecuteExtraHandler
		{
			get { return canExecute; }
			set { canExecute = value; }
		}
		Expression<Func<object, bool>> canExecute;

		public bool SupportsMultiple
		{
			get { return true; }
		}

		public void OwnerRegistered(IUnityContainer container, object newOwner)
		{
			container = container.AssertParameterNotNull("container");
			newOwner = newOwner.AssertParameterNotNull("newOwner");

			// The cast throws if the owner is not an IManagedCommand; IsContainerSupported reports
			// whether an owner passes this cast.
			IManagedCommand mngcmd = (IManagedCommand)newOwner;
			Func<object, object> commandParam = null;
			if (this.CommandParameter != null)
			{
				var compiled = this.CommandParameter.Compile();
				// The wrapper's parameter function ignores the incoming parameter and always
				// returns the compiled expression's value.
				commandParam = (o => compiled());
			}

			Func<object, bool> exh = this.CanExecuteExtraHandler != null ? this.CanExecuteExtraHandler.Compile() : null;

			// Both expressions are compiled on every call, but only the first call uses them.
			if (null == registeredCommandAlias)
			{
				registeredCommandAlias = mngcmd.CreateCommandWrapper(commandParam, exh);

				// The wrapper gets a clone of this alias's metadata, and the two name entries are
				// then added to that clone.
				registeredCommandAlias.Metadata = (MetadataCollection)Metadata.Clone();
				registeredCommandAlias.Metadata.Add(GetCommandName<UniqueName>(mngcmd));
				registeredCommandAlias.Metadata.Add(GetCommandName<FriendlyName>(mngcmd));
			}

			container.Resolve<UICommandManager>().RegisterCommandAlias(registeredCommandAlias);
		}

		IManagedCommand registeredCommandAlias;

		/// <summary>
		/// The name joins the owner's name (null if it has none) with the text of both expressions,
		/// so two aliases of one command get different names; for example, owner "Open" with
		/// neither expression set gives "Open !  ! ".
		/// </summary>
		private TNameAttr GetCommandName<TNameAttr>(IManagedCommand cmd)
			where TNameAttr : class, INameCommandMetadata, new()
		{
			var nameText = cmd.Metadata.GetValue<TNameAttr, string>(u => u.Name, null) + " ! " + CanExecuteExtraHandler + " ! " + CommandParameter;
			return new TNameAttr { Name = nameText };
		}

		public void Overridden(IUnityContainer container, object oldOwner)
		{
			container = container.AssertParameterNotNull("container");
			var mgr = container.Resolve<UICommandManager>();

			mgr.UnregisterCommand(registeredCommandAlias);
		}

		public bool IsContainerSupported(object container)
		{
			return container is IManagedCommand;
		}

		public object Clone()
		{
			return this.CloneByProperties();
		}
	}
}
