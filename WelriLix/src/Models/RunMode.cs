namespace WelriLix.Models;

/// <summary>A run's mode; the names are the strings stored in Results.Mode.</summary>
public enum RunMode
{
    Practice,
    Qualifying,
    Eliminations,
}

/// <summary>A lane; the names are the strings stored in Results.Lane.</summary>
public enum Lane
{
    Left,
    Right,
}

/// <summary>Audit actions; the names are the strings stored in AuditLog.Action.</summary>
public enum AuditAction
{
    Created,
    Updated,
    Deleted,
    Cleared,
}
