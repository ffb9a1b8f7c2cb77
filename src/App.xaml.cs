using System;
using System.Collections.Generic;
using System.Windows;

namespace App.Chat
{
    /// <summary>
    /// Starts the program on its main window. Started as <c>ChatClient.exe USER PASSWORD</c>, it
    /// also signs in and opens a chat room window for each room of the loaded list.
    /// </summary>
    public partial class ChatApp : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args.Length == 0)
                return;
            EventBus.Subscribe(OnSignIn);
            // A missing password goes in as empty text, which LoginAsync itself refuses.
            RemoteRequests.LoginAsync(e.Args[0], e.Args.Length > 1 ? e.Args[1] : string.Empty, this);
        }

        private void OnSignIn(CommandMessage message)
        {
            switch (message.Command)
            {
                case AppEvent.LoginFailed:
                    var failure = (Tuple<string, string>)message.GetBody();
                    Dispatcher.BeginInvoke((Action)delegate { MessageBox.Show(failure.Item2, failure.Item1); });
                    break;
                case AppEvent.ChatroomList:
                    var rooms = message.GetBody() as List<ChatRoomData> ?? new List<ChatRoomData>();
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        foreach (var room in rooms)
                            new ChatView(room).Show();
                    });
                    break;
            }
        }
    }
}
