namespace CalvoVan.Wfp;

/// <summary>
/// The output of a full compile operation.
/// <para>
/// Contains the concrete filters and any non-fatal warnings.
/// </para>
/// </summary>
public sealed record WfpCompileResult(IReadOnlyList<WfpFilterSpec> Filters, IReadOnlyList<String> Warnings);
