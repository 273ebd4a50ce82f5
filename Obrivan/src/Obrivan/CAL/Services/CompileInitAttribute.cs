/*
 * Declares two marker attributes with no members, one for classes and one for properties. The
 * selection classes here carry CompileInit.
 */
using System;
using System.Reflection.Emit;
using Obrivan.CAL.Services.ObjectInitializers;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Events;
using Unity;

namespace Obrivan.CAL.Services
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CompileInitAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CommandContainerAttribute : Attribute { }

}
