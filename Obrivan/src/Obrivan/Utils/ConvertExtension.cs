/*
 * Parses an int, returning the given default (zero unless supplied) when parsing fails.
 */
namespace Obrivan.Utils
{
	public static class ConvertExtension
	{
		public static int TryParse(string value, int defaultValue = 0)
		{
			int result;
			if (int.TryParse(value, out result)) return result;
			return defaultValue;
		}
	}
}
