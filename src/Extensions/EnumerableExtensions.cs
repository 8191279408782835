/*
 * Lazily removes null elements from a sequence; elements of non-nullable value types always pass
 * through.
 */
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.UserData.Extensions
{
    /// <summary>
    /// Extensions for IEnumerables
    /// </summary>
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> DropNulls<T>(this IEnumerable<T> enumerable)
        {
            return enumerable.Where(item => item != null);
        }
    }
}
