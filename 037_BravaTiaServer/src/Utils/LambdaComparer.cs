using System;
using System.Collections.Generic;

namespace BravaTia.Server
{
    /// <summary>
    /// An equality comparer made from a lambda. All hash codes are equal, so the lambda alone
    /// decides.
    /// </summary>
    public class LambdaComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;

        public LambdaComparer(Func<T, T, bool> equals)
        {
            _equals = equals ?? throw new ArgumentNullException(nameof(equals));
        }

        public bool Equals(T x, T y)
        {
            return _equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return 0;
        }
    }
}
