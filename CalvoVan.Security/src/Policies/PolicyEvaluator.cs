/*
 * Decides whether one policy applies to one network flow at a given moment. Evaluate first turns
 * away disabled policies and those outside their time window. It then requires every condition to
 * pass through Matches, and the first failure returns a non-matching Allow that names the failed
 * field.
 */
using System;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;

namespace CalvoVan.Security.Policies;

public sealed record PolicyEvaluationResult(bool Matched, PolicyAction Action, string Reason, bool WouldBlock, bool WouldLimit, bool WouldAlert);

public sealed class PolicyEvaluator
{
    public PolicyEvaluationResult Evaluate(Policy policy, Flow flow, DateTimeOffset nowUtc)
    {
        if (!policy.Enabled)
            return new(false, PolicyAction.Allow, "Policy is disabled.", false, false, false);
        // Both window bounds are inclusive, and a null bound leaves that side open.
        if (policy.EffectiveFromUtc is { } from && nowUtc < from)
            return new(false, PolicyAction.Allow, "Policy is not active yet.", false, false, false);
        if (policy.EffectiveUntilUtc is { } until && nowUtc > until)
            return new(false, PolicyAction.Allow, "Policy has expired.", false, false, false);

        // With no conditions, an enabled, active policy matches every flow.
        foreach (var condition in policy.Conditions)
            if (!Matches(condition, flow))
                return new(false, PolicyAction.Allow, $"Condition failed: {condition.Field}.", false, false, false);

        // At most one of the three flags is true.
        return new(true, policy.Action, $"Policy '{policy.Name}' matched.",
            policy.Action == PolicyAction.Block,
            policy.Action == PolicyAction.LimitBandwidth,
            policy.Action == PolicyAction.AlertOnly);
    }

    private static bool Matches(PolicyCondition condition, Flow flow)
    {
        var value = condition.Field.ToLowerInvariant() switch
        {
            "process_name" => flow.ProcessName,
            "remote_ip" => flow.RemoteIp,
            "remote_domain" => flow.RemoteDomain,
            "transport" => flow.Transport.ToString(),
            "direction" => flow.Direction.ToString(),
            _ => null
        };
        // An unknown field name, or a null flow property, fails the condition.
        if (value is null)
            return false;

        // An unknown operator fails. For example, "contains" "chrome" matches ProcessName
        // "Chrome.exe".
        return condition.Operator.ToLowerInvariant() switch
        {
            "equals" or "=" => string.Equals(value, condition.Value, StringComparison.OrdinalIgnoreCase),
            "contains" => value.Contains(condition.Value, StringComparison.OrdinalIgnoreCase),
            "starts_with" => value.StartsWith(condition.Value, StringComparison.OrdinalIgnoreCase),
            "not_equals" => !string.Equals(value, condition.Value, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }
}
