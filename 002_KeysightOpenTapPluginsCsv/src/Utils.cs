using System;
using System.Collections.Generic;
using System.Linq;

namespace Keysight.OpenTap.Plugins.Csv
{
    static class Utils
    {
        /// <summary>The index of the first element that matches the predicate, or -1.</summary>
        public static int IndexWhen<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                    return index;
                index++;
            }
            return -1;
        }

        /// <summary>The element type of an array or IEnumerable&lt;T&gt;, or null when the type is neither.</summary>
        public static Type GetEnumerableElementType(this Type type)
        {
            if (type.IsArray)
                return type.GetElementType();
            var enumerable = new[] { type }.Concat(type.GetInterfaces())
                .FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }
    }
}
