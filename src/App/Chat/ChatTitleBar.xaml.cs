using System.Windows.Controls;

namespace App.Chat
{
    /// <summary>
    /// The chat room title bar: the room title and the talk search box.
    /// </summary>
    public sealed partial class ChatTitleBar : UserControl
    {
        public ChatTitleBar()
        {
            InitializeComponent();
        }
    }
}
