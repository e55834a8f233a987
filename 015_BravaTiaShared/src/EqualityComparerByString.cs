/*
 * Compares objects of type T by a string taken from each one, and uses one string comparer for
 * both equality and hashing so the two stay consistent in dictionaries, sets and LINQ operators
 * such as Distinct. Instances come only from Create, which passes its arguments to the private
 * constructor.
 */
using System.Collections.Generic;

namespace BravaTia.Shared
{
    public sealed class EqualityComparerByString<T> : IEqualityComparer<T>
    {
        private EqualityComparerByString([NotNull] System.Func<T, string> propertySelector,
            IEqualityComparer<string> stringPropertyComparer = null)
        {
            if (propertySelector == null)
            {
                throw new System.ArgumentNullException(nameof(propertySelector));
            }

            PropertySelector = propertySelector;
            // Without a supplied comparer, the default string comparer matches ordinally and
            // case-sensitively; passing StringComparer.OrdinalIgnoreCase instead would make "Bob"
            // and "BOB" equal.
            StringPropertyComparer = stringPropertyComparer ?? EqualityComparer<string>.Default;
        }

        private IEqualityComparer<string> StringPropertyComparer { get; }

        private System.Func<T, string> PropertySelector { get; }

        public bool Equals(T first, T second)
        {
            // A null item is treated as a null string, so a null item equals any item whose
            // selector returns null.
            var firstPropertyValue = first == null ? default(string) : PropertySelector(first);
            var secondPropertyValue = second == null ? default(string) : PropertySelector(second);

            return StringPropertyComparer.Equals(firstPropertyValue, secondPropertyValue);
        }

        public int GetHashCode(T value)
        {
            var propertyValue = value == null ? default(string) : PropertySelector(value);

            return StringPropertyComparer.GetHashCode(propertyValue);
        }

        public static EqualityComparerByString<T> Create(System.Func<T, string> propertySelector,
            IEqualityComparer<string> stringPropertyComparer = null)
        {
            return new EqualityComparerByString<T>(propertySelector, stringPropertyComparer);
        }
    }
}
