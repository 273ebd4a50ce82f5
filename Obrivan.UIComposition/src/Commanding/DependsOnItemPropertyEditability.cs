/*
 * Metadata that, once its owner is registered, adds to a complex command over TParameter sequences
 * a subcommand that does nothing and can never execute. The subcommand applies when any TDerived
 * item has the named property read-only or hidden. The property name comes from a lambda or is set
 * directly. The visibility and read-only handlers are looked up on the first selection and then
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Obrivan.Dependency;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;
using System.Linq.Expressions;

namespace Obrivan.UIComposition.Commanding
{
	public class DependsOnItemPropertyEditability<TParameter, TDerived> : CommandMetadata
		where TDerived : TParameter
	{
		public DependsOnItemPropertyEditability() { }

		public DependsOnItemPropertyEditability(Expression<Func<TDerived, object>> property)
		{
			property = property.AssertParameterNotNull("property");
			// Removes a unary wrapper such as the boxing conversion of a value-type property to
			// object. A body that is not a property access, for example a field or a method call,
			// fails with ExpressionMustBePropertyAccess.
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

			// Because CanExecuteHandler is always false, any sequence the Selector matches leaves
			// the command disabled for that parameter.
			cmd_mgr.RegisterSubcommand<IEnumerable<TParameter>, IEnumerable<TParameter>>(
				newOwner as IManagedComplexCommand<IEnumerable<TParameter>>,
				new ManagedSubcommand<IEnumerable<TParameter>>
				{
					Selector = Selector,
					ExecuteHandler = _ => { },
					CanExecuteHandler = _ => false
				});
		}

		DepProperty depProperty;
		Func<object, bool> customVisibilityHandler;
		Func<object, bool> customReadOnlyHandler;

		protected virtual void EnsureHandlers()
		{
			// depProperty doubles as the cache flag, so PropertyName must be set before the first
			// selection; later changes to it are ignored.
			if (null == depProperty)
			{
				depProperty = DepProperty.GetProperty(typeof(TDerived), PropertyName);
				var extractor = depProperty.GetMetadataForType<TDerived>();

				// Without CustomVisibility metadata an item counts as visible; without
				// CustomReadOnly it counts as editable.
				customVisibilityHandler = extractor.GetMetadataValue<CustomVisibility, Func<object, bool>>(a => (Func<object, bool>)a.IsVisible, _ => true);
				customReadOnlyHandler = extractor.GetMetadataValue<CustomReadOnly, Func<object, bool>>(a => (Func<object, bool>)a.IsReadOnly, _ => false);
			}
		}

		protected virtual bool Selector(IEnumerable<TParameter> arg)
		{
			EnsureHandlers();
			// Items that are not TDerived are skipped, and an empty sequence gives false. For
			// example, [visible editable item, read-only item] gives true.
			return arg.OfType<TDerived>().Any(a => customReadOnlyHandler(a) || !customVisibilityHandler(a));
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
