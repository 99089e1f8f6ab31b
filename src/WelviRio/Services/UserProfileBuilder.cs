/*
 * Declares an internal class that has no members, state or behavior.
 */
using System.Windows;
using WelviRio.Services;
using WelviRio.Views;

namespace WelviRio.Services
{
    internal class UserProfileBuilder

    {

    }
}
