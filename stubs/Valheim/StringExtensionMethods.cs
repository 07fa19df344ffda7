// Stand-in for Valheim's StringExtensionMethods (assembly_valheim): GetStableHashCode, a string hash that is the same
// in every process and session (unlike string.GetHashCode). The stand-in's own hash: 32-bit FNV-1a over the UTF-16
// code units; it is not the game's function, so its values differ from the game's.

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (byte)c) * 16777619u;
                hash = (hash ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}
