/*
 * Typed layer over ManagedCommand: the object-based CanExecute and Execute check and cast the
 * parameter, then call the typed overloads. Those overloads run the typed handlers, which are also
 * wrapped as untyped handlers on the base class.
 */
using System;
using System.Collections.Generic;

namespace Obrivan.UIComposition.Commanding
{
	public class ManagedCommand<T> : ManagedCommand, IManagedCommand<T>
	{
		public ManagedCommand()
			: base()
		{
			// Value types and string accept their default value by default. For other reference
			// types, a null parameter makes CanExecute false unless this is set true.
			AllowDefaultParameterValue = typeof(T).IsValueType || typeof(T) == typeof(string);
			IsValueType = typeof(T).IsValueType;
		}

		private bool IsValueType;

		public bool AllowDefaultParameterValue { get; set; }
		private System.Func<T, bool> _CanExecuteHandler;
		public new System.Func<T, bool> CanExecuteHandler
		{
			get { return _CanExecuteHandler; }
			set
			{
				_CanExecuteHandler = value;
				// The base handler casts and then reads the field when called, so a later
				// reassignment is picked up through the field.
				base.CanExecuteHandler = o => _CanExecuteHandler((T)o);
			}
		}

		private Action<T> _ExecuteHandler;
		public new Action<T> ExecuteHandler
		{
			get { return _ExecuteHandler; }
			set
			{
				_ExecuteHandler = value;
				base.ExecuteHandler =  o => _ExecuteHandler((T)o);
			}
		}

		protected virtual bool CanConvertParameter(object parameter)
		{
			// With T int and AllowDefaultParameterValue true, 0 passes. If it is set false, 0
			// equals default(int) and fails. With T string, null passes through the second
			// alternative. With another class type, null fails because AllowDefaultParameterValue
			// starts false.
			return (parameter is T || (!IsValueType && AllowDefaultParameterValue && parameter == null)) &&
				   (AllowDefaultParameterValue || !EqualityComparer<T>.Default.Equals((T)parameter, default(T)));
		}

		public override bool CanExecute(object parameter)
		{
			return CanConvertParameter(parameter) && this.CanExecute((T)parameter);
		}

		public override void Execute(object parameter)
		{
			// Null becomes default(T), so a value-type command receives 0 or its equivalent
			// instead of failing on the unboxing cast.
			this.Execute((T)(parameter ?? default(T)));
		}

		public virtual bool CanExecute(T parameter)
		{
			// No handler means the command is always executable for a parameter that passed the
			// conversion check.
			return this.CanExecuteHandler == null ? true : this.CanExecuteHandler(parameter);
		}

		public virtual void Execute(T parameter)
		{
			if (this.ExecuteHandler != null)
				this.ExecuteHandler(parameter);
		}

		public virtual IManagedCommand<TSource> CreateCommandWrapper<TSource>(System.Func<TSource, T> parameterSelector, Func<TSource, bool> canExecuteExtraHandler = null)
		{
			return new CommandWrapper<TSource, T>(this, parameterSelector, canExecuteExtraHandler);
		}
	}
}
