namespace CalvoVan.Wfp;

/// <summary>
/// The live process tree, behind an interface.
/// </summary>
public interface IProcessTree
{
    /// <summary>
    /// The images of every process descending from a process launched from
    /// <paramref name="applicationPath"/>, ready for WFP <c>FWP_CONDITION_ALE_APP_ID</c> conditions.
    /// </summary>
    IReadOnlyList<string> DescendantImages(string applicationPath);
}
