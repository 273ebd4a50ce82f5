/*
 * Attribute allowed only on properties; it carries no data.
 */
using System;

namespace Obrivan.CAL.Services
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ServiceAttribute : Attribute
    {
        public ServiceAttribute()
        {
        }
    }
}
