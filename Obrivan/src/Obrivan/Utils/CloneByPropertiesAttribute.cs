/*
 * Marks a property with an IgnoreSetterAccessibility flag that is given at construction and can be
 * changed later.
 */
using System;

namespace Obrivan.Utils
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CloneByPropertiesAttribute : Attribute
	{
		public bool IgnoreSetterAccessibility { get; set; }

		public CloneByPropertiesAttribute(bool ignoreSetterAccessibility)
		{
			IgnoreSetterAccessibility = ignoreSetterAccessibility;
		}
	}
}
