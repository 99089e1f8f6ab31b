using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Travelport.Smartpoint.Common;

namespace WelviRio.Views
{
    /// <summary>
    /// Interaction logic for ItineraryAboutView.xaml
    /// </summary>
    public partial class ItineraryAbout : UserControl
    {
        private readonly ISmartDialogWindow window;

        public ItineraryAbout(ISmartDialogWindow window)
        {
            InitializeComponent();
            
            this.window = window;
            string version = "";
            Type pluginType = typeof(Plugin);
            var attributes = pluginType.CustomAttributes.SelectMany(ca => ca.NamedArguments.Where(na => na.MemberName == "Version").Select(na => na));
            // When several attributes set Version, the last one enumerated wins. When none do, the
            // label shows only the prefix.
            foreach (var p in attributes)
            {
                version = p.TypedValue.Value.ToString();
            }
            lblVersionInstalled.Content = "Version " + version;
            lblCopyright.Content = "2015 - " + DateTime.Now.Year.ToString() + " ©";
        }

        #region Events
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Closes the hosting window given to the constructor.
            window.Close();
        }
        #endregion
    }
}
