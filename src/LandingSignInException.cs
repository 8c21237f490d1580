namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Thrown from a <see cref="ILandingSignIn{TResponse}"/> implementation when a signed-in identity
/// cannot be linked to a local account. The message is shown to the end user.
/// </summary>
public sealed class LandingSignInException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="LandingSignInException"/> class with a portal-readable message.</summary>
    public LandingSignInException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new generic instance.</summary>
    public LandingSignInException() : base("Your access to this application has not been set up yet.")
    {
    }

    /// <summary>Initializes a new instance with an inner exception.</summary>
    public LandingSignInException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
