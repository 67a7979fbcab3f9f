namespace Common
{
    public static class Text
    {
        public static string Trimmed(string value) => value.Trim();
    }
}
