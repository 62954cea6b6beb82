// Stand-in for nopCommerce: the string conversion of setting and generic attribute values (invariant culture, lists comma-separated).
using System.ComponentModel;
using Newtonsoft.Json;

namespace Nop.StandIn
{
    internal static class ValueConverter
    {
        public static string ToText(object value)
        {
            if (value is null or string)
                return (string)value;

            if (value is IEnumerable<string> list)
                return string.Join(",", list);

            var converter = TypeDescriptor.GetConverter(value.GetType());
            return converter.CanConvertFrom(typeof(string)) ? converter.ConvertToInvariantString(value) : JsonConvert.SerializeObject(value);
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string))
                return text;

            if (type.IsAssignableFrom(typeof(List<string>)))
                return (text ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(text) : JsonConvert.DeserializeObject(text, type);
        }
    }
}
