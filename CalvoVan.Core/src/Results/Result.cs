/*
 * Represents success or failure, where failure carries an Error with a code, message and optional
 * request id; a null error field means success.
 */
namespace CalvoVan.Core.Results;

public sealed record Error(string Code, string Message, string? RequestId = null)
{
    /// <summary>
    /// Lets a (code, message) tuple be used where an Error is expected, with no request id.
    /// </summary>
    public static implicit operator Error((string Code, string Message) pair) => new(pair.Code, pair.Message);
    public static Error None { get; } = new(string.Empty, string.Empty);
}

public readonly struct Result
{
    private readonly Error? _error;
    private Result(Error? error) => _error = error;
    public bool IsSuccess => _error is null;
    /// <summary>
    /// On success, Error returns the empty None error instead of null.
    /// </summary>
    public Error Error => _error ?? Core.Results.Error.None;
    public static Result Success() => new(null);
    public static Result Failure(Error error) => new(error);
    public static Result Failure(string code, string message) => new(new Error(code, message));
}

public readonly struct Result<TValue>
{
    private readonly TValue? _value; private readonly Error? _error;
    private Result(TValue value) => _value = value;
    private Result(Error error) => _error = error;
    public bool IsSuccess => _error is null;
    public Error Error => _error ?? Core.Results.Error.None;
    /// <summary>
    /// Reading Value of a failed result throws, so check IsSuccess first.
    /// </summary>
    public TValue Value => IsSuccess ? _value! : throw new InvalidOperationException("Result is not success.");
    public static Result<TValue> Success(TValue value) => new(value);
    public static Result<TValue> Failure(Error error) => new(error);
    public static Result<TValue> Failure(string code, string message) => new(new Error(code, message));
    /// <summary>
    /// Lets a method returning Result&lt;TValue&gt; return a plain value, which becomes a success.
    /// </summary>
    public static implicit operator Result<TValue>(TValue value) => Success(value);
}
