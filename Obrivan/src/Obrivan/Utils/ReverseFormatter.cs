/*
 * Reads values back out of text that was built from a composite format string. Parse turns each
 * {n} or {n:fmt} placeholder into a named regex group and reuses that regex while the format stays
 * the same. Each group's pattern comes from TypeFormats for the n-th expected type, or \w* when
 * there is no entry. Each group is then converted to the n-th type in ExpectedTypes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Obrivan.Converters;

namespace Obrivan.Utils
{
	public class ReverseFormatter
	{
		private Type[] expectedTypes;

		private Regex cachedReg;
		private string prevFormat;

		private Dictionary<int, string> cahcedFormats;

	    private string GetFormat(int index)
		{
		    Func<CultureInfo, string> func;
			if (TypeFormats.TryGetValue(expectedTypes[index], out func)) {
				return func(Thread.CurrentThread.CurrentCulture);
			}
			// \w* matches only letters, digits and underscores, so values with signs, dots or
			// spaces need a TypeFormats entry for their type.
			return @"\w*";
		}

		public IEnumerable<Type> ExpectedTypes
		{
			get { return expectedTypes; }
			set { expectedTypes = value.ToArray(); }
		}

		public Dictionary<Type, Func<CultureInfo, String>> TypeFormats { get; private set; }

		private static object Convert(string data, Type type, string format)
		{
			if (type == typeof (string)) {
				return data;
			}
			if (type == typeof (int)) {
				return int.Parse(data);
			}
			if (type == typeof (float)) {
				if (FloatConverter.NaNString == data) {
					return float.NaN;
				}

				if (FloatConverter.DefaultString == data) {
					return FloatConverter.DefaultValue;
				}

				return float.Parse(data);
			}
			if (type == typeof (double)) {
				return double.Parse(data);
			}
			if (type == typeof (byte)) {
				return byte.Parse(data);
			}
			if (type == typeof (long)) {
				return long.Parse(data);
			}
			if (type == typeof (short)) {
				return short.Parse(data);
			}
			if (type == typeof (DateTime)) {
				return DateTime.ParseExact(data, format, null);
			}

			throw new NotSupportedException();
		}

		public ReverseFormatter()
		{
			TypeFormats = new Dictionary<Type, Func<CultureInfo, string>>();
		}

		private static readonly Regex matchTokens = new Regex(@"{(?<index>[0-9]+)(,[\d]+)?(:(?<format>[\w\.\,#\\/: \-]+))?}", RegexOptions.Compiled);

		public IEnumerable<object> Parse(string format, string data)
		{
			format = format.AssertParameterNotNull("format");
			data = data.AssertParameterNotNull("data");

			format = format.Replace("|", @"\|");

			Match match;
			{
				// The regex is rebuilt only when the format text changes. Later changes to
				// ExpectedTypes or TypeFormats do not reach it while the same format is used.
				if (cachedReg == null || prevFormat != format) {
					cahcedFormats = new Dictionary<int, string>();

					var fm = matchTokens.Replace(format, m => {
						var index = int.Parse(m.Groups["index"].Value);
						cahcedFormats.Add(index, m.Groups["format"].Value);
						// For example, "{0}-{1:yyyy}" becomes (?<I0>p0)-(?<I1>p1), where p comes
						// from GetFormat, and cahcedFormats[1] is "yyyy". A repeated index makes
						// Add throw.
						return "(?<I" + m.Groups["index"].Value + ">" + GetFormat(index) + ")";
					});
					cachedReg = new Regex(fm, RegexOptions.Compiled);
					prevFormat = format;
				}
				match = cachedReg.Match(data);
			}

			// The type at position i reads group Ii, so ExpectedTypes needs placeholders 0 through
			// n-1. A failed match leaves the groups empty, which the numeric parses reject.
			return ExpectedTypes.Select((t, i) => Convert(match.Groups["I" + i].Value, t, cahcedFormats[i])).ToArray();
		}


	}
}
