namespace Parser
{
    public static class Numbers
    {
        public static int Parse(string text)
        {
            int unused;
            return int.Parse(text);
        }
    }
}
