/*
 * Converts a value to a requested type by trying cases in order: null or an empty string for a
 * nullable target, a value already of the type, string, enum, sequence, then a type converter from
 * text, and finally Convert.ChangeType. Sequences are converted element by element through a
 * recursive call. The results are copied into an array, into a new instance of the target
 * collection type, or into a List<T> when the target is an interface.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Octopus.Platform.Util
{
    /// <summary>
    /// Converts a value to another type: nullables, enums and values with a type converter from
    /// their text, and sequences into arrays or collections of the target's element type.
    /// </summary>
    public static class AmazingConverter
    {
        public static object Convert(object value, Type targetType)
        {
            var underlying = Nullable.GetUnderlyingType(targetType);
            // Null gives the default of a non-nullable value type (0 for int) and null otherwise.
            // An empty string counts as null only for a nullable target, so "" to int? gives null.
            if (value == null || (value is string && string.IsNullOrEmpty((string)value) && underlying != null))
                return targetType.IsValueType && underlying == null ? Activator.CreateInstance(targetType) : null;
            if (targetType.IsInstanceOfType(value))
                return value;

            var type = underlying ?? targetType;
            if (type == typeof(string))
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return Enum.Parse(type, System.Convert.ToString(value, CultureInfo.InvariantCulture), true);

            var elementType = ElementType(type);
            if (elementType != null && value is IEnumerable && !(value is string))
            {
                // Elements of another kind (documents to resources) are the caller's to copy: no list.
                var sourceElementType = ElementType(value.GetType());
                // Returns null only when both sides have element types, the source's element type
                // does not fit the target's, and the target's elements are not simple values. So
                // strings can still become an int array.
                if (sourceElementType != null && !elementType.IsAssignableFrom(sourceElementType) && !IsSimple(elementType))
                    return null;

                var items = ((IEnumerable)value).Cast<object>().Select(item => Convert(item, elementType)).ToArray();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(elementType, items.Length);
                    Array.Copy(items, array, items.Length);
                    return array;
                }
                // An interface target such as IList<int> gets a List<int>. A concrete type needs a
                // public parameterless constructor and an Add taking the element type.
                var collection = Activator.CreateInstance(type.IsInterface ? typeof(System.Collections.Generic.List<>).MakeGenericType(elementType) : type);
                var add = collection.GetType().GetMethod("Add", new[] { elementType });
                foreach (var item in items) add.Invoke(collection, new[] { item });
                return collection;
            }

            var converter = TypeDescriptor.GetConverter(type);
            if (value is string && converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromInvariantString((string)value);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }

        static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            var enumerable = type.GetInterfaces().Concat(new[] { type })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }
    }
}
