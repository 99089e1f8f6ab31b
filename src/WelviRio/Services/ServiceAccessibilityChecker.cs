/*
 * Probes three service endpoints one after another with one shared HttpClient. Each result goes to
 * its own message box, so the user sees OK or FAIL per URL.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Travelport.Smartpoint.Helpers.UI;


namespace WelviRio.Services
{
    public class ServiceAccessibilityChecker
    {

        private static readonly HttpClient client = new HttpClient();

        public static async void CheckUrls()
        {

            await CheckUrl("https://itin.tripdocs.example/SYTAVEL_Service_II/SytavelService.svc");
            await CheckUrl("https://api.fareservice.example/json.php");
            await CheckUrl("https://html-to-pdf.tripdocs.example");
        }

        private static async Task CheckUrl(string url)
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                UIHelper.Instance.ShowMessageBox("Access to " + url + ": OK", MessageBoxImage.Asterisk);
            }
            catch (Exception e)
            {
                // A 403 still counts as reachable because the server answered. It is detected by
                // the status text that EnsureSuccessStatusCode puts in its exception message.
                if (e.Message.Contains("403 (Forbidden)")) //Forbidden is OK
                {
                    UIHelper.Instance.ShowMessageBox("Access to " + url + ": OK", MessageBoxImage.Asterisk);
                }
                else
                {
                    UIHelper.Instance.ShowMessageBox("Access to " + url + ": FAIL   Exception: " + e.Message, MessageBoxImage.Hand);
                }
            }
        }
    }
}
