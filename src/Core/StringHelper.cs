/*
 * Wraps string.IsNullOrEmpty: null and empty text both give true.
 */
namespace App.Chat
{
    public static class StringHelper
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
