/*
 * Base exception that carries a string error code with the message and an optional inner
 * exception.
 */
namespace CalvoVan.Core.Exceptions;

public class CalvoVanException : Exception
{
    public string ErrorCode { get; }

    public CalvoVanException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public CalvoVanException(string errorCode, string message, Exception? innerException) : base(message, innerException)
    {
        ErrorCode = errorCode;
    }
}
