using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VPN_App
{


    public partial class ServerItems_UserControl : System.Windows.Controls.UserControl
    {
        // Item is selected or not
        private bool isSelected;

        // Whether the item is marked as favorite
        public bool isFavorite = false;

        // IP address of the server this item represents
        public string IP;

        public ServerItems_UserControl()
        {
            this.InitializeComponent();
        }

        // Construct the object with arguments
        public ServerItems_UserControl(string name, string uri, object t = null)
        {
            // Loading the xaml file into memory
            this.InitializeComponent();

            // Since the box is a image, we need to set the URI of the image in order to construct the image
            BitmapImage bmi = new BitmapImage(new Uri(uri, UriKind.RelativeOrAbsolute));

            // Initializing the Source and Text to the Image and Text Blocks
            this.imgbox.Source = bmi;
            this.ctrname.Text = name;
            // t must be a Dictionary<string, string> with an "IP" key; otherwise the cast or
            // lookup below throws.
            this.grid.Tag = t;
            this.ctrname.Tag = t;
            // The star's Tag is the item itself, so its handler can reach this control.
            this.premium.Tag = this;
            this.Tag = t;
           
            IP = ((Dictionary<string,string>)this.Tag)["IP"];
        }

        public void ToggleFavorite()
        {
            this.isFavorite = !this.isFavorite;

            if (this.isFavorite)
            {
                this.premium.Foreground = Brushes.Goldenrod;
            }
            else
            {
                this.premium.Foreground = Brushes.Gray;
            }
        }

        public void setPing(long x)
        {
            pingtxt.Text = x.ToString() + "ms";
            // Below 80 shows green, 80 to 179 yellow, 180 and above orange-red. The 500 stored for
            // an unreachable server shows orange-red.
            pingtxt.Foreground = x < 80 ? Brushes.Green: x < 180 ? Brushes.Yellow :  Brushes.OrangeRed;
            pingtxt.Visibility = Visibility.Visible;

        }

        // selects a item on the list
        public void ToggleSelect(bool b)
        {
            this.isSelected = b;
            if (this.isSelected)
            {
                this.ctrname.FontWeight = FontWeights.Bold;
                // Width 275 shows the selection bar and 0 hides it.
                this.GridSelector_Clone.Width = 275.0;
                return;
            }
            this.ctrname.FontWeight = FontWeights.Normal;
            this.GridSelector_Clone.Width = 0.0;
        }
    }

}
