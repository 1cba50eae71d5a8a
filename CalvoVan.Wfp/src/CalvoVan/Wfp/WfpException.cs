/*
 * Represents a failed WFP or Win32 call as an exception that carries the API name and the numeric
 * code. The message is built from a short table of known codes plus the code in hex.
 */
namespace CalvoVan.Wfp;

public sealed class WfpException : Exception
{
    public string Api { get; }
    public uint Code { get; }

    /// <summary>A failure of the WFP (or Win32) call <paramref name="api"/> with the returned <paramref name="code"/>.</summary>
    public WfpException(string api, uint code)
        : base($"{api} failed: {Describe(code)} (0x{code:X8}).")
    {
        Api = api;
        Code = code;
    }

    /// <summary>
    /// Matches both the plain Win32 code 5 and its HRESULT form 0x80070005.
    /// </summary>
    public bool IsAccessDenied => Code is 5 or 0x80070005u;

    /// <summary>
    /// Unknown codes fall back to "error". The message still shows the code, so code 1 reads "api
    /// failed: error (0x00000001).".
    /// </summary>
    public static string Describe(uint code) => code switch
    {
        2 => "file not found",
        5 => "access denied (administrator rights are required)",
        0x80320001u => "callout not found",
        0x80320003u => "filter not found",
        0x80320005u => "provider not found",
        0x80320007u => "sublayer not found",
        0x80320008u => "object not found",
        0x80320009u => "object already exists",
        0x8032000Au => "object is in use",
        0x8032000Bu => "transaction already open or conflicting",
        _ => "error",
    };
}
