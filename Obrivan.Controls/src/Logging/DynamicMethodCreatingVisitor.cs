/*
 * Compiles a parsed NCalc logical expression into a Func<string, bool> by emitting IL into one
 * dynamic method. Each identifier or value becomes a test of whether the input string contains
 * that text, and and, or, negation and ternary nodes combine those tests with short-circuit
 * branches. Every supported visit leaves exactly one bool on the evaluation stack. CreateDelegate
 * must be called once, after the whole expression has been visited. Other node kinds throw
 * NotSupportedException.
 */
using System;
using System.Reflection.Emit;
using Obrivan.Utils;
using NCalc.Domain;

namespace Obrivan.Controls.Logging
{
  public class DynamicMethodCreatingVisitor : LogicalExpressionVisitor
  {
    private readonly ILGenerator il;

    public DynamicMethodCreatingVisitor()
    {
      dm = new DynamicMethod("CC", typeof(bool), new[] { typeof(string) });
      il = dm.GetILGenerator();
    }

    /// <summary>
    /// Appends the final return, which returns the single bool left by the root expression.
    /// </summary>
    public Func<string, bool> CreateDelegate()
    {
      il.Emit(OpCodes.Ret);
      return GeneralUtils.CreateDelegate<Func<string, bool>>(dm);
    }

    public override void Visit(LogicalExpression expression)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// If the condition is true, execution jumps to the middle branch, otherwise it evaluates the
    /// right branch. Either path leaves one bool at labelEnd.
    /// </summary>
    public override void Visit(TernaryExpression expression)
    {
      expression.AssertParameterNotNull("expression");
      var labelMiddle = il.DefineLabel();
      var labelEnd = il.DefineLabel();
    
      expression.LeftExpression.Accept(this);

      il.Emit(OpCodes.Brtrue, labelMiddle);
      expression.RightExpression.Accept(this);
      il.Emit(OpCodes.Br, labelEnd);

      il.MarkLabel(labelMiddle);
      expression.MiddleExpression.Accept(this);

      il.MarkLabel(labelEnd);
    }

    /// <summary>
    /// With and, a false left side skips the right side and pushes 0. For example, "a and b" on
    /// input "xa" gives Contains("a") true, then Contains("b") false, so the result is false.
    /// </summary>
    public override void Visit(BinaryExpression expression)
    {
      expression.AssertParameterNotNull("expression");
      if ( expression.Type == BinaryExpressionType.And )
      {
        var labelLeftFalse = il.DefineLabel();
        var labelEnd = il.DefineLabel();

        expression.LeftExpression.Accept(this);
        il.Emit(OpCodes.Brfalse, labelLeftFalse);

        expression.RightExpression.Accept(this);
        il.Emit(OpCodes.Br, labelEnd);

        il.MarkLabel(labelLeftFalse);
        il.Emit(OpCodes.Ldc_I4_0);

        il.MarkLabel(labelEnd);
      }
      else if ( expression.Type == BinaryExpressionType.Or )
      {
        var labelLeftTrue = il.DefineLabel();
        var labelEnd = il.DefineLabel();

        expression.LeftExpression.Accept(this);
        il.Emit(OpCodes.Brtrue, labelLeftTrue);

        expression.RightExpression.Accept(this);
        il.Emit(OpCodes.Br, labelEnd);

        il.MarkLabel(labelLeftTrue);
        il.Emit(OpCodes.Ldc_I4_1);

        il.MarkLabel(labelEnd);
      }
      else
      {
        // Only and/or leave a bool for each side; other operators have no substring meaning.
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Comparing the operand with 0 negates it: 1 becomes 0 and 0 becomes 1.
    /// </summary>
    public override void Visit(UnaryExpression expression)
    {
      expression.AssertParameterNotNull("expression");
      expression.Expression.Accept(this);
      il.Emit(OpCodes.Ldc_I4_0);
      il.Emit(OpCodes.Ceq);
    }

    /// <summary>
    /// Pushes the input argument and the value's text, then calls string.Contains, leaving a bool.
    /// </summary>
    public override void Visit(ValueExpression expression)
    {
      expression.AssertParameterNotNull("expression");
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldstr, expression.Value.ToString());
      il.Emit(OpCodes.Callvirt, typeof(string).GetMethod("Contains", new[] { typeof(string) }));
    }

    public override void Visit(Function function)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The identifier's name itself is the searched substring, the same as for values.
    /// </summary>
    public override void Visit(Identifier function)
    {
      function.AssertParameterNotNull("function");
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldstr, function.Name);
      il.Emit(OpCodes.Callvirt, typeof(string).GetMethod("Contains", new[] { typeof(string) }));
    }

    public DynamicMethod dm { get; set; }
  }
}
