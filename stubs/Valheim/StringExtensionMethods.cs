// Stand-in for Valheim's StringExtensionMethods (assembly_valheim): the stable string hash the game keys everything by.
public static class StringExtensionMethods
{
    // Same value on every machine and every run (string.GetHashCode is randomized per process).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381;
            int b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
