namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// Thrown when a local account or role cannot be changed. Carries a stable code the portal maps
/// to a generic message, so raw validation errors never reach the operator.
/// </summary>
/// <remarks>
/// The message is written for the operator. Never embed hashes, GUIDs, passwords or another
/// account's username in it — those surface verbatim through the portal's operation feed and
/// problem details, and enumerable identifiers are themselves sensitive.
/// </remarks>
public sealed class LandingProvisioningException : Exception
{
    /// <summary>
    /// Used by every constructor that takes no code, so the portal falls back to its generic
    /// provisioning message.
    /// </summary>
    private const string DefaultCode = "Provisioning.Failed";

    /// <summary>
    /// Initializes a new instance of the <see cref="LandingProvisioningException"/> class with a portal-readable message.
    /// </summary>
    /// <param name="message">A message that is safe to display to operators.</param>
    public LandingProvisioningException(string message) : this(DefaultCode, message)
    {
    }

    /// <summary>Initializes a new generic instance.</summary>
    public LandingProvisioningException() : this(DefaultCode, "The request could not be completed.")
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LandingProvisioningException"/> class with a custom code.
    /// </summary>
    /// <param name="code">A stable code the portal maps to a generic message.</param>
    /// <param name="message">A message that is safe to display to operators.</param>
    public LandingProvisioningException(string code, string message) : base(message)
    {
        // Code and message are independent: the code selects the portal's generic text, while the
        // message is still shown to operators.
        Code = code;
    }

    /// <summary>
    /// Initializes a new instance with an inner exception.
    /// </summary>
    /// <remarks>
    /// Deliberately never copies <paramref name="innerException"/>'s message into the public
    /// one; the inner error stays available to the host's error handling and logs.
    /// </remarks>
    public LandingProvisioningException(string message, Exception innerException)
        : base(message, innerException)
    {
        // This constructor cannot set a code, so a wrapped failure always reports the default
        // code, whatever the inner exception was.
        Code = DefaultCode;
    }

    /// <summary>Gets a stable code the portal maps to a generic operator-safe message.</summary>
    public string Code { get; }

    /// <summary>Constructs an exception with <c>Provisioning.Conflict</c>.</summary>
    public static LandingProvisioningException Conflict(string message) =>
        new LandingProvisioningException("Provisioning.Conflict", message);

    /// <summary>Constructs an exception with <c>Provisioning.NotFound</c>.</summary>
    public static LandingProvisioningException NotFound(string message) =>
        new LandingProvisioningException("Provisioning.NotFound", message);

    /// <summary>Constructs an exception with <c>Provisioning.AccountGone</c>.</summary>
    public static LandingProvisioningException AccountGone(string message) =>
        new LandingProvisioningException("Provisioning.AccountGone", message);

    /// <summary>Constructs an exception with <c>Provisioning.Forbidden</c>.</summary>
    public static LandingProvisioningException Forbidden(string message) =>
        new LandingProvisioningException("Provisioning.Forbidden", message);

    /// <summary>Constructs an exception with <c>Provisioning.Invalid</c>.</summary>
    public static LandingProvisioningException Invalid(string message) =>
        new LandingProvisioningException("Provisioning.Invalid", message);

    /// <summary>Constructs an exception with <c>Provisioning.NotSupported</c>.</summary>
    public static LandingProvisioningException NotSupported(string message) =>
        new LandingProvisioningException("Provisioning.NotSupported", message);
}
