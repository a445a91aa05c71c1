// Stand-in for the Prism 8 package (Prism.Core, not served here): the key/value parameters of navigation and dialogs.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object?>>
    {
        private readonly List<KeyValuePair<string, object?>> entries = new();

        public object? this[string key] => entries.FirstOrDefault(x => x.Key == key).Value;

        public void Add(string key, object? value) => entries.Add(new KeyValuePair<string, object?>(key, value));

        public bool ContainsKey(string key) => entries.Any(x => x.Key == key);

        /// <summary>The first value under the key, converted to T; default when the key is absent or its value cannot be given as T.</summary>
        public T GetValue<T>(string key)
        {
            TryGetValue(key, out T? value);
            return value!;
        }

        public bool TryGetValue<T>(string key, [MaybeNullWhen(false)] out T value)
        {
            foreach (var entry in entries)
            {
                if (entry.Key == key)
                {
                    try
                    {
                        value = Convert<T>(entry.Value);
                        return true;
                    }
                    catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException or ArgumentException)
                    {
                        break;
                    }
                }
            }
            value = default;
            return false;
        }

        private static T Convert<T>(object? value)
        {
            if (value is null)
            {
                return default!;
            }
            if (value is T typed)
            {
                return typed;
            }
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                return (T)(value is string text ? Enum.Parse(type, text) : Enum.ToObject(type, value));
            }
            return (T)System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
