using System.Windows;
using WelviRio.Services;
using WelviRio.ViewModels.Common;
using WelviRio.ViewModels.Itinerary;
using WelviRio.ViewModels.Itinerary.PNR;
using WelviRio.Views;
using WelviRio.Views.Itinerary;
using WelviRio.Views.Itinerary.PNR;

namespace WelviRio.Services
{
    /// <summary>
    /// Declares no members, so instances expose only those inherited from object.
    /// </summary>
    internal class UserProfileBuilder

    {

    }
}
