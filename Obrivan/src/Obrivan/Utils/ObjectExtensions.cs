using System;

namespace Obrivan.Utils
{
    /// <summary>
    /// Null checks, type tests and casts written as extension calls on any object.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Returns the argument, or throws ArgumentNullException naming it when it is null.
        /// </summary>
        public static T AssertParameterNotNull<T>(this T @this, string parameterName)
        {
            if (@this == null)
                throw new ArgumentNullException(parameterName);
            return @this;
        }

        /// <summary>
        /// Returns the value, or throws InvalidOperationException with the formatted message when
        /// it is null.
        /// </summary>
        public static T AssertNotNull<T>(this T @this, string message = null, params object[] args)
        {
            if (@this == null)
                throw new InvalidOperationException(message == null ? "Unexpected null value" : message.FormatStr(args ?? new object[0]));
            return @this;
        }

        /// <summary>
        /// Runs the action when the object is a T.
        /// </summary>
        public static void IfIs<T>(this object @this, Action<T> action)
        {
            if (@this is T)
                action((T)@this);
        }

        /// <summary>
        /// Returns func's result when the object is a T, otherwise defaultValue.
        /// </summary>
        public static TResult IfIs<T, TResult>(this object @this, Func<T, TResult> func, TResult defaultValue = default(TResult))
        {
            return @this is T ? func((T)@this) : defaultValue;
        }

        public static void IfNotNull<T>(this T @this, Action<T> action)
        {
            if (@this != null)
                action(@this);
        }

        /// <summary>
        /// Returns func's result when the object is not null, otherwise defaultValue.
        /// </summary>
        public static TResult IfNotNull<T, TResult>(this T @this, Func<T, TResult> func, TResult defaultValue = default(TResult))
        {
            return @this != null ? func(@this) : defaultValue;
        }

        /// <summary>
        /// Casts to T or throws UnexpectedTypeException; {0} in the message is T's full name. A null
        /// object is not a T.
        /// </summary>
        public static T SafeCast<T>(this object @this, string message)
        {
            if (@this is T)
                return (T)@this;
            throw new UnexpectedTypeException((message ?? "Expected a {0}").FormatStr(typeof(T).FullName), @this, typeof(T));
        }

        /// <summary>
        /// Runs the action on the object and returns the object, for use inside initializers.
        /// </summary>
        public static T Apply<T>(this T @this, Action<T> action)
        {
            action(@this);
            return @this;
        }

        /// <summary>
        /// Starts a type switch whose cases run actions; the first matching case wins.
        /// </summary>
        public static TypeSwitch<TSource> CaseType<TSource, TCase>(this TSource @this, Action<TCase> action)
        {
            return new TypeSwitch<TSource>(@this).CaseType(action);
        }

        /// <summary>
        /// Starts a type switch whose cases compute a result; the first matching case wins.
        /// </summary>
        public static TypeSwitch<TSource, TResult> CaseType<TSource, TCase, TResult>(this TSource @this, Func<TCase, TResult> func)
        {
            return new TypeSwitch<TSource, TResult>(@this).CaseType(func);
        }
    }

    public class TypeSwitch<TSource>
    {
        private readonly TSource value;
        private bool matched;

        public TypeSwitch(TSource value)
        {
            this.value = value;
        }

        public TypeSwitch<TSource> CaseType<TCase>(Action<TCase> action)
        {
            if (!matched && value is TCase)
            {
                matched = true;
                action((TCase)(object)value);
            }
            return this;
        }

        public TypeSwitch<TSource> Default(Action<TSource> action)
        {
            if (!matched)
            {
                matched = true;
                action(value);
            }
            return this;
        }

        /// <summary>
        /// Throws NotSupportedException with the formatted message when no case matched.
        /// </summary>
        public TypeSwitch<TSource> DefaultThrow(string message, params object[] args)
        {
            if (!matched)
                throw new NotSupportedException(message.FormatStr(args));
            return this;
        }
    }

    public class TypeSwitch<TSource, TResult>
    {
        private readonly TSource value;
        private bool matched;

        public TypeSwitch(TSource value)
        {
            this.value = value;
        }

        public TResult Result { get; private set; }

        public TypeSwitch<TSource, TResult> CaseType<TCase>(Func<TCase, TResult> func)
        {
            if (!matched && value is TCase)
            {
                matched = true;
                Result = func((TCase)(object)value);
            }
            return this;
        }

        public TypeSwitch<TSource, TResult> Default(Func<TSource, TResult> func)
        {
            if (!matched)
            {
                matched = true;
                Result = func(value);
            }
            return this;
        }

        public TypeSwitch<TSource, TResult> DefaultThrow(string message, params object[] args)
        {
            if (!matched)
                throw new NotSupportedException(message.FormatStr(args));
            return this;
        }
    }

    /// <summary>
    /// Thrown when an object is not of the type a caller requires.
    /// </summary>
    public class UnexpectedTypeException : Exception
    {
        public UnexpectedTypeException(string message, object value, Type expectedType)
            : base(message)
        {
            Value = value;
            ExpectedType = expectedType;
        }

        public object Value { get; private set; }

        public Type ExpectedType { get; private set; }
    }
}
