using System;
using System.Linq;
using System.Linq.Expressions;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    ///   A collection of <see cref="ParameterAdapter{TSource,TDestination}"/>
    /// </summary>
    /// <typeparam name="TSource">
    ///   The type of source parameter.
    /// </typeparam>
    public class ParameterAdapterCollection<TSource> : ParameterAdapterCollection
    {
        /// <summary>
        /// Adds a new parameter adapter.
        /// If <paramref name="converter"/> is in the form of 'o=>o is TDestination ? (TDestination)o : null', conversion
        /// verification uses it's contents instead of actually trying to convert the parameter.
        /// </summary>
        /// <typeparam name="TDestination">The destination type of the value</typeparam>
        /// <param name="converter">Converts the source value to destination format. See remarks for more info</param>
      public void Add<TDestination>(Expression<Func<TSource, TDestination>> converter)
        {
            converter.AssertParameterNotNull("converter");
            // A body like (TDestination)o is a Convert node, which lets CanConvert use a type test
            // instead of running the conversion.
            var bodyUnary = converter.Body as UnaryExpression;

            Func<TSource, bool> canConvExp;
            Func<TSource, TDestination> converterHandler = converter.Compile();

            if (bodyUnary != null)
            {
                // Any other unary body, for example negation or a 'not', cannot be turned into a
                // type test and is rejected.
                if (bodyUnary.NodeType != ExpressionType.Convert)
                    throw new NotSupportedException(ErrorMessages.WrongExpressionFormat);

                // Builds o => o.Operand is TDestination from the cast's operand (or a test against the
                // operand's own type when it is a value type), so CanConvert never runs the conversion itself.
                var testType = bodyUnary.Operand.Type.IsValueType ? bodyUnary.Operand.Type : typeof(TDestination);
                canConvExp = Expression.Lambda<Func<TSource, bool>>(
                    Expression.TypeIs(bodyUnary.Operand, testType),
                    converter.Parameters.ToArray()).Compile();
            }
            else
            {
                // For any other body the conversion is run once as a probe; only a
                // NullReferenceException counts as "cannot convert", other exceptions still
                // propagate.
                canConvExp = canConvExp = o =>
                {
                   try
                   {
                       converterHandler(o);
                       return true;
                   }
                   catch (NullReferenceException)
                   {
                       return false;
                   }
                };
            }

            // The outer guard also catches NullReferenceException from the compiled type test, for
            // example when the operand dereferences a null member.
            Add(0, converterHandler, o =>
            {
               try
               {
                   return canConvExp(o);
               }
               catch (NullReferenceException)
               {
                   return false;
               }
            });
        }

        public void Add<TDestination>(Func<TSource, TDestination> converter, Func<TSource, bool> canConvert, string debugName = null)
        {
            Add(0, converter, canConvert, debugName);
        }

        public void Add<TDestination>(int priority, Func<TSource, TDestination> converter, Func<TSource, bool> canConvert, string debugName = null)
        {
            Add(new ParameterAdapter<TSource, TDestination>
                    {
                        CanConvertHandler = canConvert,
                        ConvertHandler = converter,
                        Priority = priority,
                        DebugName = debugName,
                    });
        }
    }
}
