using WelriLix.Data.Contracts;
using WelriLix.Models;

namespace WelriLix.Data.Api;

public sealed record AuthRequest(string Username, string Password);

public sealed record CreateEventRequest(string Name, string Venue, DateTime StartDate, DateTime? EndDate);

/// <summary>
/// Both results of one race are carried in a single request rather than sent one at a time.
/// </summary>
public sealed record ResultPairRequest(ResultEntity Left, ResultEntity Right);

public sealed record VoidResultRequest(int ResultId, string Reason, int? CorrectionResultId);

public sealed record ReasonRequest(int Id, string Reason);

public sealed record RankOverrideRequest(int RegistrationId, int? Rank, string Note);

public sealed record CreateUserRequest(
    string Username,
    string DisplayName,
    string Password,
    int RoleId,
    bool MustChangePassword);

/// <summary>
/// Has no username or password field, so this request cannot change either.
/// </summary>
public sealed record UpdateUserRequest(
    int UserId,
    string DisplayName,
    int RoleId,
    bool IsActive);
