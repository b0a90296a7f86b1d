/*
 * Maps a race class to its autostart settings; a null class or one without autostart gets the
 * disabled Off tuple of "00" values.
 */
using WelriLix.Models;

namespace WelriLix.Services;

public static class AutostartConfig
{
    public static readonly (bool Enabled, string Stg, string Go, string Out) Off = (false, "00", "00", "00");

    public static (bool Enabled, string Stg, string Go, string Out) ForClass(RaceClass? cls)
    {
        if (cls?.IsAutostart != true) return Off;
        return (true, cls.AutostartSTG, cls.AutostartGO, cls.AutostartOUT);
    }
}
