// Stand-in for the IDEA framework (its maker's, not available here): the string extensions the driver uses.
using System.Globalization;

namespace IDEA.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        ///     Parses the text, in invariant culture, to a number, a string, or an enum written as a number.
        /// </summary>
        public static bool TryParse<T>(this string text, out T value)
        {
            try
            {
                var type = typeof(T);
                value = (T)(type.IsEnum
                    ? Enum.ToObject(type, int.Parse(text, CultureInfo.InvariantCulture))
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                value = default!;
                return false;
            }
        }
    }
}
