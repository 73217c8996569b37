/*
 * Shows a small window with a title and a message, centred on its owner by default; pressing the
 * mouse on its button closes it.
 */
using System.Windows;
using System.Windows.Input;

namespace VPN_App
{
    public partial class MsgBox : System.Windows.Window
    {
        public MsgBox(string title, string msg)
        {
            this.InitializeComponent();
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.titleBlk.Text = title;
            this.message.Text = msg;
        }

        private void LoginBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
