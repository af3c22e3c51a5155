/*
 * Returns a new List holding a Clone of each element, each cast back to T.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarvaNex
{
    internal static class Extensions
    {
        public static IList<T> Clone<T>(this IList<T> listToClone) where T: ICloneable
        {
            return listToClone.Select(item => (T)item.Clone()).ToList();
        }
    }
}
