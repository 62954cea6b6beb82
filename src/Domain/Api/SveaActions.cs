/*
 * Helpers for action lists: one tests whether a list contains a given action, the other joins a
 * list into comma-separated text.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;

public static class SveaActions
{
    public static bool Has(IEnumerable<string> actions, string action)
    {
        // Returns false for a null list or a blank action; entries are trimmed and compared
        // ignoring case, but the action argument itself is not trimmed.
        return actions != null
               && !string.IsNullOrWhiteSpace(action)
               && actions.Any(a => string.Equals(a?.Trim(), action, System.StringComparison.OrdinalIgnoreCase));
    }

    public static string ToText(IEnumerable<string> actions)
    {
        var list = actions?.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
        // Blank entries are dropped; a null or all-blank list falls back to
        // VarianzaSveaCheckoutDefaults.AdminActions.
        return list is { Count: > 0 }
            ? string.Join(",", list)
            : VarianzaSveaCheckoutDefaults.AdminActions;
    }
}
