using System.Windows;

namespace App.Chat
{
    /// <summary>Starts the program on its main window.</summary>
    public partial class ChatApp : Application
    {
    }
}
