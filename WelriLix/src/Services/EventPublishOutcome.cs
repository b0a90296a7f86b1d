using VelbeTia.Contracts;

namespace WelriLix.Services;

/// <summary>
/// Result of one attempt to publish the current event to the VelbeTia cloud.
///
/// <para>
/// A cloud publish resolves one of three ways:
/// </para>
/// <list type="bullet">
/// <item><description><b>Skipped</b> — no attempt was made.</description></item>
/// <item><description><b>Sent</b> — the cloud answered; carries the registration state, the
///   public registration URL and any notice it returned.</description></item>
/// <item><description><b>Failed</b> — the publish did not succeed; carries the error.</description></item>
/// </list>
/// <para>
/// <b>WasQueued</b> marks a publish that is waiting to be sent later. <see cref="QueuedMessage"/>
/// carries a plain-English line for that case rather than <see cref="Error"/>.
/// </para>
/// </summary>
public sealed record EventPublishOutcome(
    bool Attempted,
    bool RegistrationLive,
    string? RegistrationUrl,
    string? Notice,
    string? Error,
    bool WasQueued = false)
{
    /// <summary>
    /// Sent copies the cloud's registration state, URL and notice and leaves Error null, so
    /// NeedsOperatorAttention is true only when the response carried a non-blank notice.
    /// </summary>
    public static EventPublishOutcome Sent(EventPublishResponse r)
        => new(Attempted: true, RegistrationLive: r.RegistrationLive, RegistrationUrl: r.RegistrationUrl,
            Notice: r.Notice, Error: null);

    /// <summary>
    /// Failed counts as attempted and clears every registration field. A null, empty or whitespace
    /// error leaves NeedsOperatorAttention false, so the failure row would not be highlighted.
    /// </summary>
    public static EventPublishOutcome Failed(string error)
        => new(Attempted: true, RegistrationLive: false, RegistrationUrl: null, Notice: null, Error: error);

    /// <summary>Publish is waiting to be sent (WasQueued=true).</summary>
    public static EventPublishOutcome Queued(string message)
        => new(Attempted: true, RegistrationLive: false, RegistrationUrl: null, Notice: null, Error: null,
            WasQueued: true) { QueuedMessage = message };

    /// <summary>No publish was attempted.</summary>
    public static EventPublishOutcome Skipped() => new(false, false, null, null, null);

    /// <summary>
    /// Plain-English copy to show instead of <see cref="Error"/> when <see cref="WasQueued"/>
    /// is true.
    /// </summary>
    public string? QueuedMessage { get; init; }

    /// <summary>True when the UI should draw operator attention to the publish result row.</summary>
    public bool NeedsOperatorAttention => !string.IsNullOrWhiteSpace(Error) || !string.IsNullOrWhiteSpace(Notice);
}
