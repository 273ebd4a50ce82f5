/*
 * Inhibitors that decide from a command's parameters whether the command is blocked. Each one
 * tests the original parameter and the converted parameter against TParamType. Some also check
 * whether the command's CommandSet metadata lists TCommandSet. CommandInhibitorCollection gathers
 * inhibitors and passes them to a CommandAdapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
	public abstract class CommandInhibitorBase<TParamType> : ICommandInhibitor
	{
		public abstract bool IsInhibited(IManagedCommand cmd, object originalParam, object convertedParameter);
	}

	public class ExcludeByParamType<TParamType> : CommandInhibitorBase<TParamType>
	{
		public override bool IsInhibited(IManagedCommand cmd, object originalParam, object convertedParameter)
		{
			// True when either parameter is a TParamType; a null parameter never matches.
			return originalParam is TParamType || convertedParameter is TParamType;
		}
	}

	public class Exclude<TParamType> : CommandInhibitorBase<TParamType>
	{
		public Exclude(Func<TParamType, bool> exclude)
		{
			ExcludeHandler = exclude;
		}

		public override bool IsInhibited(IManagedCommand cmd, object originalParam, object convertedParameter)
		{
			// The original parameter wins: if it is a TParamType, the converted parameter is not
			// looked at, even when the handler returns false.
			if (originalParam is TParamType)
				return ExcludeHandler((TParamType)originalParam);
			if (convertedParameter is TParamType)
				return ExcludeHandler((TParamType)convertedParameter);
			return false;
		}

		public Func<TParamType, bool> ExcludeHandler
		{
			get { return excl; }
			set { excl = value; }
		}
		Func<TParamType, bool> excl;
	}

	public class ExcludeCommandSet<TParamType, TCommandSet> : Exclude<TParamType>
	{
		/// <summary>
		/// Without a handler, every parameter of the type counts, so the command set alone decides.
		/// </summary>
		public ExcludeCommandSet(Func<TParamType, bool> exclude = null) : base(exclude ?? (_ => true)) { }

		public override bool IsInhibited(IManagedCommand cmd, object originalParam, object convertedParameter)
		{
			cmd = cmd.AssertParameterNotNull("cmd");
			if (!base.IsInhibited(cmd, originalParam, convertedParameter))
				return false;
			// A command without CommandSet metadata gives null, which is treated as empty, so such
			// a command is not blocked. For example, with sets [A, B] and TCommandSet B, the
			// command is blocked.
			var cSets = cmd.Metadata.GetValue<CommandSet, TypeCollection>(s => s.CommandSets, null);
			return cSets.EmptyIfNull().Any((Type t) => t == typeof(TCommandSet));
		}
	}

	public class ExcludeAllExceptCommandSet<TParamType, TCommandSet> : ExcludeCommandSet<TParamType, TCommandSet>
	{
		public ExcludeAllExceptCommandSet(Func<TParamType, bool> exclude = null) : base(exclude) { }
		/// <summary>
		/// Blocks only commands outside TCommandSet. Unlike the base classes, both parameters must
		/// pass the handler when both are of the type.
		/// </summary>
		public override bool IsInhibited(IManagedCommand cmd, object originalParam, object convertedParameter)
		{
			cmd = cmd.AssertParameterNotNull("cmd");
			// A parameter of the type that the handler rejects allows the command; other parameter
			// types also allow it.
			if (originalParam is TParamType && !ExcludeHandler((TParamType)originalParam))
				return false;
			if (convertedParameter is TParamType && !ExcludeHandler((TParamType)convertedParameter))
				return false;
			if (!(originalParam is TParamType) && !(convertedParameter is TParamType))
				return false;
			var cSets = cmd.Metadata.GetValue<CommandSet, TypeCollection>(s => s.CommandSets, null);
			// With sets [A] and TCommandSet B, the result is true. A command without CommandSet
			// metadata is also blocked.
			return !cSets.EmptyIfNull().Any((Type t) => t == typeof(TCommandSet));
		}
	}

	public class CommandInhibitorCollection : System.Collections.Generic.IEnumerable<ICommandInhibitor>
	{
		public void Add(System.Collections.Generic.IEnumerable<ICommandInhibitor> range)
		{
			// Adds each item of the range in order, through the single-item Add.
			range.ForEach(Add);
		}

		public void Add(ICommandInhibitor inhibitor)
		{
			inhibitors.Add(inhibitor);
		}

		public IEnumerator<ICommandInhibitor> GetEnumerator()
		{
			return inhibitors.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return inhibitors.GetEnumerator();
		}

		public void RegisterAll(CommandAdapter cmdAdapter)
		{
			// Hands the inhibitors to the adapter in the order they were added.
			inhibitors.ForEach(cmdAdapter.Add);
		}

		readonly List<ICommandInhibitor> inhibitors = new List<ICommandInhibitor>();
	}
}
