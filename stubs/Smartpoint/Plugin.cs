// Stand-in for the Travelport Smartpoint SDK (the host program): only the members the plug-in calls.
// Smartpoint itself is not rebuilt; the host (the example program or a test) drives these classes.
using System;
using System.Windows;

namespace Travelport.Smartpoint.Common
{
    /// <summary>
    /// Marks the class that Smartpoint loads as a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SmartPointPluginAttribute : Attribute
    {
        public string Developer { get; set; }
        public string Company { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
    }

    /// <summary>
    /// Base of a plug-in; the host calls Execute once after loading it.
    /// </summary>
    public abstract class HostPlugin
    {
        public abstract void Execute();
    }

    /// <summary>
    /// A terminal entry on its way to or from the host; Handled stops the host from sending it.
    /// </summary>
    public class TerminalEventArgs : EventArgs
    {
        public TerminalEventArgs(string terminalEntry)
        {
            TerminalEntry = terminalEntry;
        }

        public string TerminalEntry { get; }
        public bool Handled { get; set; }
    }

    public class CoreHelperEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A dialog window of the host; SmartDialogWindow is the WPF window behind it.
    /// </summary>
    public interface ISmartDialogWindow
    {
        object Content { get; set; }
        SizeToContent SizeToContent { get; set; }
        WindowStartupLocation WindowStartupLocation { get; set; }
        string Title { get; set; }
        event EventHandler Closed;
        void Show();
        bool Activate();
        void Close();
    }

    public class SmartDialogWindow : Window, ISmartDialogWindow
    {
    }

    /// <summary>
    /// The signed-on agent: pseudo city code and the session's active work area.
    /// </summary>
    public class HostUserSettings
    {
        public string CurrentPcc { get; set; } = "";
        public HostSession CurrentSession { get; } = new HostSession();
    }

    public class HostSession
    {
        public WorkArea ActiveArea { get; } = new WorkArea();
    }

    public class WorkArea
    {
        public string SignOnIdentifier { get; set; } = "";
    }
}
