namespace CalvoVan.Security.Accounts;

/// <summary>The outcome of a sign-in attempt.</summary>
public enum SignInResult
{
    Ok,
    WrongNameOrPassword,
    Disabled,
    LockedOut
}
