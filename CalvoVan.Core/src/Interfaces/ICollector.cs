using CalvoVan.Core.Results;

namespace CalvoVan.Core.Interfaces;

/// <summary>Collects one reading of some part of the machine's network state.</summary>
public interface ICollector<T>
{
    /// <summary>Takes the reading; expected failures come back as a failed result.</summary>
    Task<Result<T>> CollectAsync(CancellationToken cancellationToken);
}
