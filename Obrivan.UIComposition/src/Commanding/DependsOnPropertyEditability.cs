/*
 * Metadata that, once its owner is registered, adds to a complex command over TParameter a
 * subcommand for TDerived that does nothing and can never execute. The subcommand applies when the
 * named property of that one parameter is read-only or hidden. The property name comes from a
 * lambda or is set directly. The handlers are looked up on the first selection and then cached.
 */
using System;
using Unity;
using Obrivan.Dependency;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;
using System.Linq.Expressions;

namespace Obrivan.UIComposition.Commanding
{
	public class DependsOnPropertyEditability<TParameter, TDerived> : CommandMetadata
		where TDerived : TParameter
	{
		public DependsOnPropertyEditability() { }

		public DependsOnPropertyEditability(Expression<Func<TDerived, object>> property)
		{
			property = property.AssertParameterNotNull("property");
			// Removes a unary wrapper such as the boxing of a value-type property. A body that is
			// not a property access fails with ExpressionMustBePropertyAccess.
			var prop_en = property.Body.IfIs((UnaryExpression a) => a.Operand, property.Body);
			var prop_access = prop_en.SafeCast<MemberExpression>(ErrorMessages.ExpressionMustBePropertyAccess);
			var prop_info = prop_access.Member.SafeCast<System.Reflection.PropertyInfo>(ErrorMessages.ExpressionMustBePropertyAccess);

			PropertyName = prop_info.Name;
		}

		public string PropertyName
		{
			get { return propertyName; }
			set { propertyName = value; }
		}
		string propertyName;

		public override void OwnerRegistered(IUnityContainer container, object newOwner)
		{
			container = container.AssertParameterNotNull("container");

			var cmd_mgr = container.Resolve<UICommandManager>();

			// CanExecuteHandler is always false, so a parameter the Selector matches disables the
			// command for that parameter.
			cmd_mgr.RegisterSubcommand<TParameter, TDerived>(
				newOwner as IManagedComplexCommand<TParameter>,
				new ManagedSubcommand<TDerived>
				{
					Selector = Selector,
					ExecuteHandler = _ => { },
					CanExecuteHandler = _ => false
				});
		}

		Obrivan.Dependency.DepProperty depProperty;
		Func<object, bool> customVisibilityHandler;
		Func<object, bool> customReadOnlyHandler;

		protected virtual void EnsureHandlers()
		{
			// depProperty also serves as the cache flag: PropertyName must be set before the first
			// selection, and later changes are ignored.
			if (null == depProperty)
			{
				depProperty = Obrivan.Dependency.DepProperty.GetProperty(typeof(TDerived), PropertyName);
				var extractor = depProperty.GetMetadataForType<TDerived>();

				// Missing CustomVisibility metadata means visible; missing CustomReadOnly metadata
				// means editable.
				customVisibilityHandler = extractor.GetMetadataValue<CustomVisibility, Func<object, bool>>(a => (Func<object, bool>)a.IsVisible, _ => true);
				customReadOnlyHandler = extractor.GetMetadataValue<CustomReadOnly, Func<object, bool>>(a => (Func<object, bool>)a.IsReadOnly, _ => false);
			}
		}

		protected virtual bool Selector(TDerived arg)
		{
			EnsureHandlers();
			// Read-only but visible gives true, and so does editable but hidden; only editable and
			// visible gives false.
			return customReadOnlyHandler(arg) || !customVisibilityHandler(arg);
		}

		public override bool SupportsMultiple
		{
			get { return true; }
		}

		public override object Clone()
		{
			return this.CloneByProperties();
		}
	}
}
