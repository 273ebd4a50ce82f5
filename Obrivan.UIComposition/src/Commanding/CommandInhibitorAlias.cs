/*
 * Inhibitor that passes the original parameter through converter and then asks the wrapped
 * inhibitor. The converted parameter is passed on unchanged. Both constructor arguments must be
 * non-null.
 */
using System;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
	public class CommandInhibitorAlias : ICommandInhibitor
	{
		readonly ICommandInhibitor baseInhibior;
		readonly Func<object, object> converter;

		public CommandInhibitorAlias(ICommandInhibitor baseInhibitor, Func<object, object> converter)
		{
			this.baseInhibior = baseInhibitor.AssertParameterNotNull("baseInhibitor");
			this.converter = converter.AssertParameterNotNull("converter");
		}

		public bool IsInhibited(IManagedCommand cmd, object originalParam, object convertedParameter)
		{
			return baseInhibior.IsInhibited(cmd, converter(originalParam), convertedParameter);
		}
	}
}
