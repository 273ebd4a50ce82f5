/*
 * Gives derived classes access to command-line arguments: the raw array arrives through the
 * constructor, and parsed values are exposed as properties, with required ones marked by
 * MandatoryAttribute. ExtractArgs returns the text after the first colon of each argument that
 * starts with a prefix. CheckParameters reflects over the public properties to confirm that none
 * of the marked ones still holds its declared invalid value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrivan.Utils
{
    public abstract class CmdLineArgsExtractorBase
    {
        [AttributeUsage(AttributeTargets.Property)]
        public sealed class MandatoryAttribute : Attribute
        {
            public object InvalidValue { get; set; }
        }

        public IEnumerable<string> ExtractArgs(String prefix)
        {
            return RawArgs.Where(a => a.StartsWith(prefix, StringComparison.Ordinal))
                .Select(a =>
                {
                    // With no colon, IndexOf gives -1 and the whole argument is returned;
                    // "/out:a:b" yields "a:b".
                    int p = a.IndexOf(':');
                    return a.Substring(p + 1);
                });
        }

        protected CmdLineArgsExtractorBase(String[] args)
        {
            RawArgs = args;
        }

        public virtual String GetUsageMessage()
        {
            return "The application has some invalid command line arguments";
        }

        public bool CheckParameters()
        {
            // An attribute without InvalidValue compares against null, so a property holding int 0
            // still passes.
            bool allValid = GetType()
                .GetProperties()
                .Where(a => a.IsDefined<MandatoryAttribute>(true))
                .Select(a => new { Value = a.GetValue(this, new object[] {}), InvalidValue = a.GetAttributeValue<object, MandatoryAttribute>(b => b.InvalidValue , null, true)})
                .All(a => !Equals(a.Value, a.InvalidValue));
            return allValid;
        }

        public String[] RawArgs { get; set; }
    }
}
