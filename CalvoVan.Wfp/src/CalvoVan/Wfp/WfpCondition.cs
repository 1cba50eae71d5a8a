using CalvoVan.Policy;

namespace CalvoVan.Wfp;

/// <summary>
/// Abstracts one WFP filter condition in a backend-neutral model.
/// </summary>
public abstract record WfpCondition
{
}

/// <summary>
/// Condition that matches the application by its executable path.
/// </summary>
public sealed record AppIdCondition(String Path) : WfpCondition;

/// <summary>
/// Condition that matches remote IPv4/IPv6 addresses that fall inside any of the
/// configured <see cref="IpRange"/> items.
/// </summary>
public sealed record RemoteAddressCondition(IReadOnlyList<IpRange> Ranges) : WfpCondition;

/// <summary>
/// Condition that evaluates the remote TCP/UDP port against a range.
/// </summary>
public sealed record RemotePortCondition(Int32 From, Int32 To) : WfpCondition;

/// <summary>
/// Condition that evaluates the IANA-style protocol number.
/// </summary>
public sealed record ProtocolCondition(Byte Protocol) : WfpCondition;

/// <summary>
/// Condition that matches a service by its name.
/// </summary>
public sealed record ServiceCondition(String ServiceName) : WfpCondition;
