/*
 * Holds a shared static map from string keys to integer values.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace welraVio
{
    sealed class ValueCache
    {
        internal static Dictionary<string, int> Values;
    }
}
