using System;

namespace Obrivan.Utils {
	public static class MathExt {

		/// <summary>
		/// Assumes min &lt;= max. If min &gt; max, any value below min returns min.
		/// </summary>
		public static int CutToRange(int value, int min, int max) {
			return value < min ? min : value > max ? max : value;
		}

		public static double CutToRange(double value, double min, double max) {
			return value < min ? min : value > max ? max : value;
		}

		public static float CutToRange(float value, float min, float max) {
			return value < min ? min : value > max ? max : value;
		}

		/// <summary>
		/// Both ends are excluded, so IsInRange(5, 5, 10) is false. Between includes both ends.
		/// </summary>
		public static bool IsInRange(int value, int min, int max) {
			return min < value && value < max;
		}

		public static bool IsInRange(double value, double min, double max) {
			return min < value && value < max;
		}

		public static bool IsInRange(float value, float min, float max) {
			return min < value && value < max;
		}

		public static double NaNFallback(double value, double fallback) {
			return double.IsNaN(value) ? fallback : value;
		}

		/// <summary>
		/// Ignores a positive infinity on either side. Math.Max returns NaN if either argument is
		/// NaN.
		/// </summary>
		public static double MaxAndValid(double a, double b) {
			if(double.IsPositiveInfinity(a))
				return b;
			if(double.IsPositiveInfinity(b))
				return a;
			return Math.Max(a, b);
		}
		
		/* Used at places where reusing the Math.Max function defeats performance gains (slows 10%) */
		public static void Max(ref double currentMax, double newValue) {
			// A NaN newValue never replaces currentMax, because the comparison is false.
			if(currentMax < newValue) {
				currentMax = newValue;
			}
		}
		
		/* Used at places where reusing the Math.Min function defeats performance gains (slows 10%) */
		public static void Min(ref double currentMin, double newValue) {
			if(currentMin > newValue) {
				currentMin = newValue;
			}
		}

		public static void Max(ref int currentMax, int newValue) {
			if(currentMax < newValue) {
				currentMax = newValue;
			}
		}

		public static void Min(ref int currentMin, int newValue) {
			if(currentMin > newValue) {
				currentMin = newValue;
			}
		}

		/// <summary>
		/// Checks if the value is between the min and max
		/// </summary>
		public static bool Between(this int nr, int min, int max) {
			return min <= nr && nr <= max;
		}

		/// <summary>
		/// Checks if the value is strictly between min and max
		/// </summary>
		public static bool BetweenExcludeEnds(this int nr, int min, int max) {
			return min < nr && nr < max;
		}
		/// <summary>
		/// Checks if the value is strictly between min and max, but min is included
		/// </summary>
		public static bool BetweenExcludeTop(this int nr, int min, int max) {
			return min <= nr && nr < max;
		}

		/// <summary>
		/// Checks if the value is strictly between min and max, but max is included
		/// </summary>
		public static bool BetweenExcludeBottom(this int nr, int min, int max) {
			return min < nr && nr <= max;
		}

		/// <summary>
		/// Method that represents extended version of <see cref="float.ToString(string)"/>. 
		/// If the <see cref="value"/> is NaN, then the specified <see cref="nanDisplayMessage"/> is displayed. 
		/// If the value is equal to the default value specified by the <see cref="defaultValue"/> parameter, and the <see cref="defaultDisplayMessage"/> is specified, the default message is displayed. 
		/// Also, method checks if the saved number can be successfully parsed if the format is applied. If cannot, the output displays more details about the number instead of the formatted number.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="format">The format to be applied</param>
		/// <param name="nanDisplayMessage">If specified, overrides the result when the <see cref="value"/> is NaN</param>
		/// <param name="defaultDisplayMessage">If specified, overrides the result when the <see cref="value"/> is equal to <see cref="defaultValue"/></param>
		/// <param name="defaultValue">The default value that is used when the <see cref="defaultDisplayMessage"/> is specified</param>
		/// <returns>The formatted value with respect to the given parameters</returns>
		public static string ToStringExt(this float value, string format, string nanDisplayMessage = "NaN", string defaultDisplayMessage = null, float defaultValue = float.MaxValue) {
			// The default-value check comes first. If defaultValue is NaN it can never match,
			// because NaN never equals anything.
			if(defaultDisplayMessage != null && defaultValue == value) {
				return defaultDisplayMessage;
			} else if(float.IsNaN(value)) {
				return nanDisplayMessage;
			} else if(value > 10E9f) {
				return value.ToString("r");
			} else {
				string str = value.ToString(format);
				// If the formatted text does not parse back to the same float, for example 1.25f
				// with format "0.0", the round-trip form is returned instead. Parsing uses the
				// current culture, as ToString does.
				float parsed;
				if(!float.TryParse(str, out parsed) || value != parsed)
					return value.ToString("r");

				return str;
			}
		}

		/// <summary>
		/// Tries to check if two doubles are equal by a precision level
		/// </summary>
		/// <param name="this">The first value</param>
		/// <param name="equalTo">The value to which to compare the first value to</param>
		/// <param name="precision">The precision level to which the values are in range</param>
		/// <returns>True when considered equal, false in the other case</returns>
		public static bool IsEqual(this double @this, double equalTo, double precision = double.Epsilon) {
			return Math.Abs(@this - equalTo) < precision;
		}

		/// <summary>
		/// Tries to check if two floats are equal by a precision level
		/// </summary>
		/// <param name="this">The first value</param>
		/// <param name="equalTo">The value to which to compare the first value to</param>
		/// <param name="precision">The precision level to which the values are in range</param>
		/// <returns>True when considered equal, false in the other case</returns>
		public static bool IsEqual(this float @this, float equalTo, float precision = float.Epsilon) {
			return Math.Abs(@this - equalTo) < precision;
		}
	}
}
