/*
 * One entry per resolved address, tagged A or Aaaa; the result keeps the queried host and the
 * elapsed lookup time.
 */
namespace CalvoVan.Diagnostics.Dns;

public enum DnsRecordType
{
    A,
    Aaaa,
    Cname
}

public sealed record DnsLookupEntry(DnsRecordType RecordType, string Name, string Value);

public sealed record DnsLookupResult
{
    public required string Host { get; init; }
    public required IReadOnlyList<DnsLookupEntry> Entries { get; init; }
    public required double TotalMs { get; init; }
}
