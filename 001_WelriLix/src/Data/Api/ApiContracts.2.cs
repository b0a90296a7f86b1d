using System;
using System.Collections.Generic;

namespace WelriLix.Data.Api;

/// <summary>
/// Parameter names become the JSON property names, so renaming one changes what the backend
/// receives.
/// </summary>
public sealed record ResetPasswordRequest(int UserId, string NewPassword, bool MustChangeOnNextLogin);
public sealed record ChangePasswordRequest(int UserId, string OldPassword, string NewPassword);
public sealed record RoleRequest(int RoleId, string Name, string Description);
public sealed record RolePermissionsRequest(int RoleId, List<string> ScreenKeys);
/// <summary>
/// StateJson is serialized as an escaped JSON string, not as a nested object.
/// </summary>
public sealed record SaveLadderBracketRequest(int? BracketId, int EventId, int ClassId, string Name, int BracketSize, string StateJson);
public sealed record AuditWriteRequest(string Category, string Action, string? EntityType, int? EntityId, string? Details, string? OldValues, string? NewValues, string? UserId);
