/*
 * Maps a tree-type code, accepted in two spellings, to a small integer; unknown codes give 0, and
 * crosstalk adds a flag bit.
 */
namespace WelriLix.Services;

public static class TreeConfig
{
    public static int TreeByte(string treeTypeCode, bool crosstalk)
    {
        int value = treeTypeCode switch
        {
            "03" or "0"  => 0, // DBGlo
            "04" or "1"  => 3, // DBAma
            "11" or "2"  => 2, // NitroLights
            "10" or "3"  => 1, // Traditional
            "S2" or "4"  => 4, // Waiting For the Lights
            _            => 0
        };

        // Mapped values are at most 4, so bit 3 never collides with them; "04" with crosstalk
        // gives 3 | 8 = 11.
        if (crosstalk) value |= 8;

        return value;
    }
}
