/*
 * Turns a filter description into one comma-separated line: the uppercased action with the layer,
 * then the weight, then one phrase per condition in list order. Condition types not listed in the
 * switch fall back to their record ToString.
 */
using CalvoVan.Policy;

namespace CalvoVan.Wfp;

/// <summary>
/// A provider-friendly description of a filter that is about to be installed.
/// </summary>
public sealed record WfpFilterSpec(Guid RuleId, String Name, WfpLayer Layer, WfpAction Action, UInt64 Weight, IReadOnlyList<WfpCondition> Conditions)
{
    /// <summary>
    /// Builds a human-readable summary of the filter.
    /// </summary>
    public String Describe()
    {
        // These two parts are always present, so a filter with no conditions still yields action,
        // layer and weight.
        var parts = new List<String>
        {
            $"{Action.ToString().ToUpperInvariant()} {Layer}",
            $"weight {Weight}",
        };

        foreach (var condition in Conditions)
        {
            // A single address range prints its first and last address, while several ranges print
            // only their count. A port range such as 443 to 443 prints as "remote port 443".
            parts.Add(condition switch
            {
                AppIdCondition app => $"app {app.Path}",
                RemoteAddressCondition remote => remote.Ranges.Count == 1
                    ? $"remote {remote.Ranges[0].FromAddress}-{remote.Ranges[0].ToAddressValue}"
                    : $"remote in {remote.Ranges.Count} ranges",
                RemotePortCondition port => port.From == port.To
                    ? $"remote port {port.From}"
                    : $"remote ports {port.From}-{port.To}",
                ProtocolCondition protocol => $"protocol {protocol.Protocol}",
                ServiceCondition service => $"service {service.ServiceName}",
                _ => condition.ToString() ?? String.Empty,
            });
        }

        return String.Join(", ", parts);
    }
}
