/*
 * Static helpers that wrap the Smartpoint UI and core singletons for terminal output, host
 * commands and popups. They also provide small utilities: reading a token line from the agency
 * file, measuring an image from a URL or SVG, title-casing words, combining a date with an hour
 * string, and base64-encoding an image file. The two static properties hold the direct-send state
 * that Handler sets and clears.
 */
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Core.Common;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Xml;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Drawing.Imaging;


namespace WelviRio.Common
{
    internal static class Helper
    {
        /// <summary>
        /// Shared process-wide; Handler sets it to true for the duration of a direct send and back
        /// to false in its finally block.
        /// </summary>
        public static bool DirectSend { get; set; }
        public static string DirectSendEmailsAddresses { get; set; }
        public static GalileoDesktopFactory GetDesktopFactory()
        {
            // Returns null when the current connection's factory is not a GalileoDesktopFactory,
            // because 'as' does not throw on a type mismatch.
            return UIHelper.Instance.CurrentTEControl.Connection.CommunicationFactory as GalileoDesktopFactory;
        }
        public static void SendTerminalOutput(string msg, bool addSOM = true)
        {
            UIHelper.Instance.AddMessageInTerminal(msg, UIHelper.Instance.CurrentTEControl, addSOM);
        }
        public static void SendTerminalCommand(string command, bool showInTE = true)
        {
            CoreHelper.Instance.SendHostCommand(command, UIHelper.Instance.CurrentTEControl, showInTE);
        }
        public static void ShowPopup(string msg, int seconds = 10)
        {
            UIHelper.Instance.ShowPopup(msg, seconds);
        }
        public static string GetTokenFromAgencyFile()
        {
            // Sends 'C*' with 'MR' and asks for all screens, so a token line on a later screen
            // still reaches ParseAgencyFile.
            ReadOnlyCollection<string> agencyFile = GetDesktopFactory().SendTerminalCommand("C*", "MR", returnAllScreens: true);
            return ParseAgencyFile(agencyFile);
        }
        /// <summary>
        /// Returns the text after the colon on the first line that contains the token marker,
        /// untrimmed, or an empty string when no line has it. A marker line must split into exactly
        /// two parts on ':', e.g. 'DO*NOT*DELETE*ITIN*TOKEN:ABC123' yields 'ABC123', while a line
        /// with two colons throws.
        /// </summary>
        public static string ParseAgencyFile(ReadOnlyCollection<string> agencyFile)
        {
            string agencyString = agencyFile.ToStringWithLineBreaks();
            string[] agencyLines = agencyString.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in agencyLines)
            {
                if (!line.Contains("DO*NOT*DELETE*ITIN*TOKEN"))
                {
                    continue;
                }
                string[] tokenLineSplit = line.Split(':');
                if (!(tokenLineSplit.Length == 2))
                {
                    throw (new Exception("ITINERARY TOKEN PARSE ERRROR - BAD FORMAT"));
                }

                return (tokenLineSplit[1]);
            }

            return ("");
        }
        public static Tuple<int, int> GetImgDimensionFromUrl(string imgStringUrl)
        {
            // Both dimensions start at 1, so a failure returns 1x1, or a partly measured size if
            // the width was parsed before the height failed.
            int width = 1;
            int height = 1;
            try
            {
                // URLs ending in 'svg' are read as XML, and the width and height attributes of
                // each svg element are parsed as integers, with later elements overwriting earlier
                // values. Any other URL is downloaded in full and decoded with System.Drawing to
                // read its pixel size.
                if (imgStringUrl.EndsWith("svg", StringComparison.InvariantCultureIgnoreCase))
                {
                    using XmlTextReader reader = new XmlTextReader(imgStringUrl);
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    while (reader.Read())
                    {
                        if (reader.Name == "svg" && reader.HasAttributes)
                        {
                            width = int.Parse(reader.GetAttribute("width"));
                            height = int.Parse(reader.GetAttribute("height"));
                        }
                    }
                }
                else
                {
                    using var client = new WebClient();
                    byte[] data = client.DownloadData(imgStringUrl);
                    using var stream = new MemoryStream(data);
                    using Image image = Image.FromStream(stream);
                    width = image.Width;
                    height = image.Height;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, $"Failed to get image dimensions from URL");
                return new Tuple<int, int>(width, height);
            }
            return new Tuple<int, int>(width, height);
        }
        public static string UppercaseWords(string value)
        {
            // Lower-cases everything, then upper-cases the first character and each character
            // after a space, e.g. 'NEW YORK CITY' becomes 'New York City'. Only spaces count as
            // separators, so "O'NEIL-SMITH" becomes "O'neil-smith".
            value = value.ToLower();
            // Convert the string into an array of characters
            char[] array = value.ToCharArray();
            // Handle the first letter in the string.
            if (array.Length >= 1)
            {
                if (char.IsLower(array[0]))
                {
                    array[0] = char.ToUpper(array[0]);
                }
            }
            // Scan through the letters, checking for spaces.
            // ... Uppercase the lowercase letters following spaces.
            for (int i = 1; i < array.Length; i++)
            {
                if (array[i - 1] == ' ')
                {
                    if (char.IsLower(array[i]))
                    {
                        array[i] = char.ToUpper(array[i]);
                    }
                }
            }
            return new string(array);
        }
        /// <summary>
        /// Combines date (only) with hour provided in string (e.g. "10AM")
        /// </summary>
        public static DateTime CombineDateAndTime(DateTime date, string timeStr)
        {
            // Every 'N' becomes 'PM' before parsing with the single pattern 'htt', so '10AM' gives
            // 10:00 and '12N' becomes '12PM', giving 12:00. On success only the calendar date of
            // date is kept; a string that does not parse, such as '1030AM', returns date
            // unchanged, including its time.
            timeStr = timeStr.Replace("N", "PM");
            if (DateTime.TryParseExact(timeStr, "htt", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime time))
            {
                return new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, time.Second);
            }
            else
            {
                return date;
            }
        }

        /// <summary>
        /// Logs and returns an empty string when the file cannot be read, so by the result alone a
        /// read failure looks the same as an empty file.
        /// </summary>
        public static string GetBase64StringForImage(string imagePath)
        {
            try
            {
                byte[] imgBytes = File.ReadAllBytes(imagePath);
                return Convert.ToBase64String(imgBytes);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Error reading image file");
                return String.Empty;
            }
        }
    }
}
