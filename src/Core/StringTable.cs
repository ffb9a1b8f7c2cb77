namespace App.Chat
{
    /// <summary>
    /// The code's hidden strings. The table that holds their text is not part of this source, so
    /// each id stands for itself: Get hands back the id's own text, and the server routes by it.
    /// </summary>
    public static class StringTable
    {
        public static string Get(int id)
        {
            return id.ToString();
        }
    }
}
