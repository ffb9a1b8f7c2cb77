using System;

namespace App.Chat
{
    /// <summary>
    /// The second notification channel, beside the event bus: screens listen to Tracked.
    /// </summary>
    public static class AnalyticsTracker
    {
        public static event Action<NotificationKind, object> Tracked;

        public static void Track(NotificationKind kind, object body)
        {
            Tracked?.Invoke(kind, body);
        }
    }

    public enum NotificationKind
    {
        TalkSuccess,
        TalkFailed,
        Profile,
        ProfileBg,
        EmoticonPoliciesSuccess,
    }
}
