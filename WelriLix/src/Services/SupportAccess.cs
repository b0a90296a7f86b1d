namespace WelriLix.Services
{
    /// <summary>
    /// The company's rescue login (user "velbetia"). Its code is checked against a secret that is
    /// not part of this project, so here the check stays closed: no code is ever accepted.
    /// </summary>
    public static class SupportAccess
    {
        public static bool IsValidCode(string? code) => false;
    }
}
