using WelriLix.Data;

namespace WelriLix.Services;

/// <summary>
/// The QuickStart login: a transient session bound to the built-in
/// "System Admin" role.
/// </summary>
public static class QuickStartSession
{
    public const string Username = "quickstart";

    /// <summary>The session's user, or null when no "System Admin" role
    /// exists.</summary>
    public static UserEntity? Create(IDataService db)
    {
        // The first role whose name matches ignoring case is used.
        var role = db.GetRoles().FirstOrDefault(r =>
            string.Equals(r.Name, "System Admin", StringComparison.OrdinalIgnoreCase));
        if (role == null) return null;
        // Id 0 and an empty PasswordHash: this user is built in memory here, not read from the
        // data service.
        return new UserEntity
        {
            Id = 0,
            Username = Username,
            DisplayName = "QuickStart",
            PasswordHash = string.Empty,
            RoleId = role.Id,
            Role = role,
            IsActive = true,
            IsBuiltIn = true,
            MustChangePassword = false
        };
    }
}
