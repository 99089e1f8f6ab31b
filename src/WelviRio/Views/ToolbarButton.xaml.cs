/*
 * Code-behind for a toolbar page: clicking its button opens the itinerary window, then sends an
 * empty terminal output with the flag set to true.
 */
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using WelviRio.Model;
using WelviRio.Common;
using System.Windows;


namespace WelviRio.Views {
    public partial class ToolbarButton : Page {
        public ToolbarButton() {
            InitializeComponent();
        }

        private void btnOpenItin_Click(object sender, RoutedEventArgs e)
        {
            Handler.OpenItineraryWindow();
            Helper.SendTerminalOutput(string.Empty, true);
        }
    }
}
