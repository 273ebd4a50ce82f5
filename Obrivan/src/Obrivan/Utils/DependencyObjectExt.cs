/*
 * Extension helpers for WPF dependency objects. The change-handler methods look up a property
 * descriptor by name through TypeDescriptor and attach or detach a value-changed handler. The
 * generic overloads take a lambda such as o => o.Width, read the member name from its body and
 * delegate to the string versions, so add and remove must name the same property and handler.
 * SafeCast, CheckedSetValue and CheckedGetValue check the target's type or nullness first and
 * throw a descriptive exception instead of failing later.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using Obrivan.Core.Resources;

namespace Obrivan.Utils
{
	public static class DependencyObjectExt
	{
		public static void RemoveDependencyPropertyChangeHandler(this DependencyObject obj, string propName, EventHandler handler)
		{
			// The indexer returns null for an unknown name, which is turned into an
			// ArgumentException here.
			var dpd = System.ComponentModel.TypeDescriptor.GetProperties(obj)[propName];
			if (dpd == null)
			{
				throw new ArgumentException("Property Not found");
			}
			dpd.RemoveValueChanged(obj, handler);
		}
		public static void AddDependencyPropertyChangeHandler(this DependencyObject obj, string propName, EventHandler handler)
		{
			var dpd = System.ComponentModel.TypeDescriptor.GetProperties(obj)[propName];
			if (dpd == null)
			{
				throw new ArgumentException("Property Not found");
			}
			dpd.AddValueChanged(obj, handler);
		}

		public static void AddDependencyPropertyChangeHandler<TObj, TProp>(this TObj obj, Expression<Func<TObj, TProp>> propertyExpression, EventHandler handler) 
			where TObj : DependencyObject
		{
			// Only a direct member access passes; a body like o => o.Width + 1 is not a
			// MemberExpression and is rejected.
			var memberExpression = propertyExpression.AssertNotNull(ErrorMessages.PropertyExpressionCannotBeNull).Body as MemberExpression;
			if (memberExpression == null)
			{
				throw new ArgumentException("Expression is not a member access");
			}
			// Only the final member name is used, so o => o.Parent.Width resolves to Width on obj
			// itself.
			AddDependencyPropertyChangeHandler(obj, memberExpression.Member.Name, handler);
		}

		public static void RemoveDependencyPropertyChangeHandler<TObj, TProp>(this TObj obj, Expression<Func<TObj, TProp>> propertyExpression, EventHandler handler)
			where TObj : DependencyObject
		{
			var memberExpression = propertyExpression.AssertNotNull(ErrorMessages.PropertyExpressionCannotBeNull).Body as MemberExpression;
			if (memberExpression == null)
			{
				throw new ArgumentException("Expression is not a member access");
			}
			RemoveDependencyPropertyChangeHandler(obj, memberExpression.Member.Name, handler);
		}

		public static TType SafeCast<TType>(this DependencyObject @this, DependencyProperty dependencyProperty)
			where TType : DependencyObject
		{
			var result = @this as TType;
			if (result == null)
			{
				// {0} receives the expected type's full name and {1} the property's name.
				throw new UnexpectedTypeException("{1} property only supported for {0}".FormatStr(typeof (TType).FullName, dependencyProperty.IfNotNull(a => a.Name)), @this, typeof (TType));
			}
			return result;
		}

		public static void CheckedSetValue(this DependencyObject @this, DependencyProperty dependencyProperty, object value)
		{
			// The property is checked first because the target's error message reads its Name.
			dependencyProperty.AssertParameterNotNull("dependencyProperty");
			@this
				.AssertNotNull(ErrorMessages.AttachedPropertyMustBeUsedOnObject, dependencyProperty.Name)
				.SetValue(dependencyProperty, value);
		}

		public static object CheckedGetValue(this DependencyObject @this, DependencyProperty dependencyProperty)
		{
			dependencyProperty.AssertParameterNotNull("dependencyProperty");
			return @this
				.AssertNotNull(ErrorMessages.AttachedPropertyMustBeUsedOnObject, dependencyProperty.Name)
				.GetValue(dependencyProperty);
		}
	}
}
