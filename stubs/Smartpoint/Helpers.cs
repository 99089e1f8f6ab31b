// Stand-in for the Travelport Smartpoint SDK (the host program): only the members the plug-in calls,
// plus the few calls through which the host (the example program or a test) plays its own part.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Controls.Pnr;
using Travelport.Smartpoint.Core.Common;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Travelport.Smartpoint.Common
{
    /// <summary>
    /// The agent's terminal and its connection to the host.
    /// </summary>
    public class TerminalControl
    {
        public HostConnection Connection { get; } = new HostConnection();
    }

    public class HostConnection
    {
        public HostUserSettings HostUserSettings { get; } = new HostUserSettings();

        /// <summary>
        /// The host's communication factory, a GalileoDesktopFactory for a Galileo connection.
        /// </summary>
        public object CommunicationFactory { get; set; } = new GalileoDesktopFactory();
    }
}

namespace Travelport.Smartpoint.Core.Common
{
    public static class ScreenExtensions
    {
        /// <summary>
        /// Joins the lines of a terminal answer into one text.
        /// </summary>
        public static string ToStringWithLineBreaks(this ReadOnlyCollection<string> lines)
        {
            return string.Join(Environment.NewLine, lines);
        }
    }
}

namespace Travelport.Smartpoint.Helpers.UI
{
    public class UIHelper
    {
        public static UIHelper Instance { get; } = new UIHelper();

        /// <summary>
        /// A SmartTerminalWindow, made on first use. The field is untyped so that this class also
        /// loads where WPF cannot run.
        /// </summary>
        private object terminalWindow;

        public TerminalControl CurrentTEControl { get; } = new TerminalControl();

        public SmartTerminalWindow CurrentSmartTerminalWindow
        {
            get { return (SmartTerminalWindow)(terminalWindow ?? (terminalWindow = new SmartTerminalWindow { Content = new ToolBar() })); }
        }

        /// <summary>
        /// Writes the text to the terminal (standard output here), then the start-of-message prompt when asked.
        /// </summary>
        public void AddMessageInTerminal(string message, TerminalControl teControl, bool addSOM)
        {
            Console.WriteLine(addSOM ? message + Environment.NewLine + ">" : message);
        }

        public void ShowPopup(string message, int seconds)
        {
            Console.WriteLine(message);
        }

        public MessageBoxResult ShowMessageBox(string message, MessageBoxImage image)
        {
            return MessageBox.Show(message, "Smartpoint", MessageBoxButton.OK, image);
        }

        public MessageBoxResult ShowMessageBox(string message, MessageBoxButton buttons)
        {
            return MessageBox.Show(message, "Smartpoint", buttons);
        }

        public ISmartDialogWindow CreateNewSmartDialogWindow(string name)
        {
            return new SmartDialogWindow { Tag = name };
        }

        public void AddButtonToDraggableToolbar(SmartTerminalWindow window, SmartCustomToolbarButton button, bool selected)
        {
            ((ToolBar)window.Content).Items.Add(button);
        }
    }
}

namespace Travelport.Smartpoint.Helpers.Core
{
    public class CoreHelper
    {
        public static CoreHelper Instance { get; } = new CoreHelper();

        public event EventHandler<CoreHelperEventArgs> OnSmartpointReady;

        public TerminalCommunication TerminalCommunication { get; } = new TerminalCommunication();

        /// <summary>
        /// Sends an entry to the host as if the agent had typed it.
        /// </summary>
        public void SendHostCommand(string command, TerminalControl teControl, bool showInTE)
        {
            TerminalCommunication.Send(command, teControl, showInTE);
        }

        /// <summary>
        /// Host side: Smartpoint has started and its terminal is ready.
        /// </summary>
        public void RaiseSmartpointReady()
        {
            OnSmartpointReady?.Invoke(this, new CoreHelperEventArgs());
        }
    }

    public class TerminalCommunication
    {
        public event EventHandler<TerminalEventArgs> OnTerminalPreSend;
        public event EventHandler<TerminalEventArgs> OnTerminalPreResponse;

        /// <summary>
        /// Host side: an entry goes to the plug-ins first; one that no plug-in handled goes to the
        /// host, whose answer the plug-ins see before it is shown.
        /// </summary>
        public TerminalEventArgs Send(string entry, TerminalControl teControl, bool showInTE = true)
        {
            var args = new TerminalEventArgs(entry);
            OnTerminalPreSend?.Invoke(this, args);
            if (args.Handled) return args;

            var factory = (GalileoDesktopFactory)teControl.Connection.CommunicationFactory;
            var response = new TerminalEventArgs(factory.SendTerminalCommand(entry, "MR").ToStringWithLineBreaks());
            OnTerminalPreResponse?.Invoke(this, response);
            if (showInTE) Travelport.Smartpoint.Helpers.UI.UIHelper.Instance.AddMessageInTerminal(response.TerminalEntry, teControl, false);
            return args;
        }
    }
}

namespace Travelport.Smartpoint.Helpers.PNR
{
    public class PnrHelper
    {
        public static PnrHelper Instance { get; } = new PnrHelper();

        public event EventHandler<BookingFileDisplayedEventArgs> OnBookingFileDisplayed;

        /// <summary>
        /// Host side: the PNR viewer shows another booking.
        /// </summary>
        public void DisplayBookingFile(BookingFile bookingFile)
        {
            OnBookingFileDisplayed?.Invoke(this, new BookingFileDisplayedEventArgs(bookingFile));
        }
    }
}
