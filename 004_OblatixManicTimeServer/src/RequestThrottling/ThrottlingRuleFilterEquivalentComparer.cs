/*
 * Treats two filters as equal when their request kinds match and their methods and paths match
 * ignoring case. Two nulls count as equal, which suits use in hash sets and Distinct.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottlingRuleFilterEquivalentComparer : IEqualityComparer<ThrottlingRuleFilter>
{
    public bool Equals(ThrottlingRuleFilter x, ThrottlingRuleFilter y)
    {
        return ReferenceEquals(x, y) || (x != null && y != null && x.Type == y.Type && EqualIgnoringCase(x.Method, y.Method) && EqualIgnoringCase(x.Path, y.Path));
    }

    public int GetHashCode(ThrottlingRuleFilter obj)
    {
        // Hashes strings case-insensitively to stay consistent with Equals, so "GET" and "get"
        // hash alike.
        return (obj.Type, obj.Method?.GetHashCode(StringComparison.OrdinalIgnoreCase), obj.Path?.GetHashCode(StringComparison.OrdinalIgnoreCase)).GetHashCode();
    }

    private static bool EqualIgnoringCase(string a, string c) => a == null && c == null || a != null && c != null && a.Equals(c, StringComparison.OrdinalIgnoreCase);
}
