namespace ElroMex.Extensions
{
    public static class StringExtensions
    {
        // 32-bit FNV-1a over the UTF-16 characters. Unlike string.GetHashCode it is the same on
        // every run and platform, so it can be saved (skill selections, translation keys).
        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                for (int i = 0; i < text.Length; i++)
                {
                    hash ^= text[i];
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }
    }
}
