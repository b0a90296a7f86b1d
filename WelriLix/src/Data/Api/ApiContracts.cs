/*
 * Immutable request payloads, each a positional sealed record whose constructor parameters become
 * init-only properties, so two instances with the same values compare equal; the using is needed
 * because ResultPairRequest carries ResultEntity values.
 */
using WelriLix.Models;

namespace WelriLix.Data.Api;

public sealed record AuthRequest(string Username, string Password);

public sealed record CreateEventRequest(string Name, string Venue, DateTime StartDate, DateTime? EndDate);

public sealed record ResultPairRequest(ResultEntity Left, ResultEntity Right);

/// <summary>
/// CorrectionResultId is nullable, so a request can omit a correction result.
/// </summary>
public sealed record VoidResultRequest(int ResultId, string Reason, int? CorrectionResultId);

public sealed record ReasonRequest(int Id, string Reason);

/// <summary>
/// Rank is nullable, so a request can carry a note without a rank.
/// </summary>
public sealed record RankOverrideRequest(int RegistrationId, int? Rank, string Note);

public sealed record CreateUserRequest(
    string Username,
    string DisplayName,
    string Password,
    int RoleId,
    bool MustChangePassword);

public sealed record UpdateUserRequest(
    int UserId,
    string DisplayName,
    int RoleId,
    bool IsActive);

public sealed record ResetPasswordRequest(int UserId, string NewPassword, bool MustChangeOnNextLogin);
public sealed record ChangePasswordRequest(int UserId, string OldPassword, string NewPassword);
public sealed record RoleRequest(int RoleId, string Name, string Description);
public sealed record RolePermissionsRequest(int RoleId, List<string> ScreenKeys);
/// <summary>
/// BracketId is nullable, and the bracket state travels as a single JSON string.
/// </summary>
public sealed record SaveLadderBracketRequest(int? BracketId, int EventId, int ClassId, string Name, int BracketSize, string StateJson);
/// <summary>
/// Only Category and Action are required; UserId is a nullable string here, while the user requests
/// above take an int UserId.
/// </summary>
public sealed record AuditWriteRequest(string Category, string Action, string? EntityType, int? EntityId, string? Details, string? OldValues, string? NewValues, string? UserId);
