/*
 * Ordinal, case-blind equality: "Ann" equals "ANN". The hash follows the same rule, so equal
 * strings hash alike, as hashed collections require.
 */
using System;
using System.Collections.Generic;

namespace Valrator.CountTime.Lib
{
    public class NoCaseStringComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return String.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }
    }
}
