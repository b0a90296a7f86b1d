using System;

namespace WelriLix.Data.Api;

/// <summary>
/// The publish state of an event as sent to the cloud.
/// </summary>
/// <param name="EventId">The local event id</param>
/// <param name="CloudEventId">The cloud-assigned event id</param>
/// <param name="Live">Whether the event is live</param>
/// <param name="Url">Public URL for the live event</param>
/// <param name="Notice">Notice line</param>
/// <param name="PublishedAtUtc">Publish timestamp in UTC, if any</param>
public sealed record CloudPublishStateRequest(
    int EventId,
    string CloudEventId,
    bool Live,
    string Url,
    string Notice,
    DateTime? PublishedAtUtc);

/// <param name="PreRegistrationId">The pre-registration id to promote</param>
/// <param name="ClassId">Racer class the driver runs in</param>
/// <param name="DialIn">Driver's dial-in</param>
/// <param name="DriverId">Driver the registration is tied to, if known</param>
public sealed record PromotePreRegistrationRequest(
    int PreRegistrationId,
    int ClassId,
    decimal DialIn,
    int? DriverId);

/// <summary>
/// A driver's W-L record.
/// </summary>
/// <param name="Wins">Rounds won</param>
/// <param name="Losses">Rounds lost</param>
public sealed record WinLossRecord(int Wins, int Losses);

/// <param name="Left">The racer's left-lane result</param>
/// <param name="Right">The racer's right-lane result</param>
public sealed record ResultPair(ResultEntity? Left, ResultEntity? Right);
