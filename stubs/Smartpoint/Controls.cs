// Stand-in for the Travelport Smartpoint SDK (the host program): only the members the plug-in calls.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Travelport.TravelData;

namespace Travelport.Smartpoint.Controls
{
    /// <summary>
    /// A button of the host's draggable toolbar; its look comes from the host's "CustomToolbarButton" style.
    /// </summary>
    public class SmartCustomToolbarButton : Button
    {
        public string View { get; set; }
        public object ButtonContentDefault { get; set; }
        public object ButtonContentHover { get; set; }
        public object ButtonContentSelected { get; set; }
    }

    /// <summary>
    /// The host's terminal window, with the toolbar buttons that plug-ins add to it.
    /// </summary>
    public class SmartTerminalWindow : Window
    {
        public List<SmartCustomToolbarButton> CustomToolbar { get; } = new List<SmartCustomToolbarButton>();
    }
}

namespace Travelport.Smartpoint.Controls.Pnr
{
    public class BookingFileDisplayedEventArgs : System.EventArgs
    {
        public BookingFileDisplayedEventArgs(BookingFile bookingFile)
        {
            BookingFile = bookingFile;
        }

        public BookingFile BookingFile { get; }
    }
}
