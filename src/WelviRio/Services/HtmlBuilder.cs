/*
 * Turns an itinerary model into HTML by filling an XHTML template. Each BuildHtml overload loads
 * the template, and ShowHideSections strips sections that the model or the user profile turns off.
 * HandleRepeater then clones a template element once per list item and fills it, and finally the
 * model's top-level placeholders are substituted across the whole body. Substitution works on
 * serialized markup text, so values may carry HTML; BareAmpersand escapes stray ampersands before
 * the text is parsed back into XML. Sections are removed before repeaters run, so a repeater
 * inside a removed section is not found and is skipped.
 */
using WelviRio.Model;
using WelviRio.Extensions;
using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelviRio.Services
{
    public static class HtmlBuilder
    {
        // An & that does not already start an entity, escaped before the markup is parsed again.
        private static readonly Regex BareAmpersand = new Regex(@"&(?!#?\w+;)");

        /// <summary>
        /// Looks for the configured file name in the configured directory first, then in the plugin
        /// folder. A missing template throws FileNotFoundException before the try block, so it
        /// reaches the caller unwrapped, while any error inside the try is rewrapped as "Error
        /// parsing HTML template".
        /// </summary>
        public static string BuildHtml(ItinModel itin)
        {
            // Find template: try configured dir, then plugin folder
            var templateDir = PluginConfiguration.Instance.ItinTemplateDirectory;
            var pluginFolder = PluginFolderHelper.GetPluginFolder();
            var templateFile = Path.Combine(templateDir, PluginConfiguration.Instance.ItinTemplateFile);
            if (!File.Exists(templateFile))
                templateFile = Path.Combine(pluginFolder, PluginConfiguration.Instance.ItinTemplateFile);
            if (!File.Exists(templateFile))
                throw new FileNotFoundException("Could not find HTML template: " + templateFile);

            try
            {
                var xml = XDocument.Load(templateFile);
                ShowHideSections(itin, xml);

                // Repeaters are expanded before the top-level placeholders, so a top-level
                // placeholder id inside repeated items is replaced in every copy.
                foreach (var repeater in itin.Repeaters)
                {
                    HandleRepeater(repeater, xml.Root);
                }

                if (itin.PlaceHolders.Any())
                {
                    var bodyElement = xml.GetElementByName("body");
                    var body = bodyElement.ToString();
                    foreach (var placeHolder in itin.PlaceHolders)
                    {
                        // Replacement is plain text in list order: an id matches anywhere in the
                        // serialized body, attributes included. A value containing a later
                        // placeholder's id is rewritten again by that later pass.
                        body = body.Replace(placeHolder.Id, placeHolder.Value);
                    }
                    // Only ampersands that do not already start an entity are escaped. "A & B"
                    // becomes "A &amp; B", while "&amp;" and "&#38;" stay as they are, so
                    // separators like those from BookingComDeepLink.GetSearchUrl survive.
                    body = BareAmpersand.Replace(body, "&amp;");
                    // The rebuilt body is appended to the end of its parent before the old body is
                    // removed, so it ends up as the parent's last child.
                    bodyElement.Parent.Add(XElement.Parse(body));
                    bodyElement.Remove();
                }

                return xml.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing HTML template", ex);
            }
        }

        // Useful for template previews (provides inline HTML)
        public static string BuildHtml(ItinModel itin, string templateHtml)
        {
            // Runs the same pipeline as the file-based overload on the given markup. The empty
            // check sits outside the try, so its ArgumentException is not rewrapped.
            if (string.IsNullOrWhiteSpace(templateHtml))
                throw new ArgumentException("Template HTML is empty.", nameof(templateHtml));

            try
            {
                var xml = XDocument.Parse(templateHtml);
                ShowHideSections(itin, xml);

                foreach (var repeater in itin.Repeaters)
                {
                    HandleRepeater(repeater, xml.Root);
                }

                if (itin.PlaceHolders.Any())
                {
                    var bodyElement = xml.GetElementByName("body");
                    var body = bodyElement.ToString();
                    foreach (var placeHolder in itin.PlaceHolders)
                    {
                        body = body.Replace(placeHolder.Id, placeHolder.Value);
                    }
                    body = BareAmpersand.Replace(body, "&amp;");
                    bodyElement.Parent.Add(XElement.Parse(body));
                    bodyElement.Remove();
                }

                return xml.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing HTML template", ex);
            }
        }

        /// <summary>
        /// The element carrying the repeater's id is the template. It is deep-copied for each item,
        /// filled with that item's placeholders, escaped, parsed and appended to the end of the
        /// template's parent. The template is removed afterwards, so zero items leave nothing
        /// behind. An id with no matching element leaves the markup unchanged.
        /// </summary>
        private static void HandleRepeater(Repeater repeater, XElement element)
        {
            var repeaterElement = element.GetElementById(repeater.Id);
            if (repeaterElement == null)
                return;

            foreach (var repeaterItem in repeater.Items)
            {
                string itemHtml = new XElement(repeaterElement).ToString();

                foreach (var placeHolder in repeaterItem.PlaceHolders)
                {
                    itemHtml = itemHtml.Replace(placeHolder.Id, placeHolder.Value);
                }
                itemHtml = BareAmpersand.Replace(itemHtml, "&amp;");

                var itemElement = XElement.Parse(itemHtml);

                // Nested repeaters are expanded inside the filled copy after the outer item's
                // placeholders are substituted. Outer values that appear in a nested template are
                // therefore already in place before its items are cloned.
                foreach (var itemRepeater in repeaterItem.Repeaters)
                {
                    HandleRepeater(itemRepeater, itemElement);
                }

                repeaterElement.Parent.Add(itemElement);
            }
            repeaterElement.Remove();
        }

        /// <summary>
        /// Each false display flag removes its named sections through RemoveSection.
        /// sectionCO2Offset is removed when either DisplayCO2 or DisplayCO2OffSet is false.
        /// </summary>
        private static void ShowHideSections(ItinModel itin, XDocument doc)
        {
            if (!itin.DisplayHeader) doc.RemoveSection("sectionHeader");
            if (!itin.DisplayPassengers) doc.RemoveSection("sectionPassengers");
            if (!itin.DisplayAirContent)
            {
                doc.RemoveSection("sectionAirContent");
                doc.RemoveSection("sectionTitle");
            }
            if (!itin.DisplayBookingClass)
            {
                doc.RemoveSection("sectionBookingClass");
                doc.RemoveSection("sectionBookingClassLabel");
                doc.RemoveSection("sectionBookingClassValue");
            }
            if (!itin.DisplayCO2)
            {
                doc.RemoveSection("sectionCO2"); doc.RemoveSection("sectionCO2Label"); doc.RemoveSection("sectionCO2Value");
                doc.RemoveSection("sectionCO2Total"); doc.RemoveSection("sectionCO2Offset");
            }
            if (!itin.DisplayFareDetails)
            {
                doc.RemoveSection("sectionFareDetails"); doc.RemoveSection("sectionFareDetails2");
                doc.RemoveSection("sectionFareDetailsEquivFareHeader"); doc.RemoveSection("sectionFareDetailsEquivFareValue");
                doc.RemoveSection("sectionFareDetailsTaxesHeader"); doc.RemoveSection("sectionFareDetailsTaxesValue");
            }
            if (!itin.DisplayCO2OffSet) doc.RemoveSection("sectionCO2Offset");
            if (!itin.DisplaySSRTKNE) doc.RemoveSection("sectionSSRTKNE");
            if (!itin.DisplaySSR) doc.RemoveSection("sectionSSR");
            if (!itin.DisplayNonAirContent) doc.RemoveSection("sectionNonAirContent");
            if (!itin.DisplayFare) doc.RemoveSection("sectionFare");
            if (!itin.DisplayViewTrip) doc.RemoveSection("sectionViewTripLink");
            if (!itin.DisplayTrawys) doc.RemoveSection("sectionTrawysLink");
            if (!itin.DisplayBookingCom) doc.RemoveSection(new string[] { "sectionBookingComDeepLinkBefore", "sectionBookingComDeepLinkAfter", "sectionBookingComDeepLinkRemark" });
            if (!itin.DisplayRMK) doc.RemoveSection("sectionRMK");
            if (!itin.DisplayFooter) doc.RemoveSection("sectionFooter");

            // Feature-based removal
            if (!UserProfile.FeatureAllowed("distance")) doc.RemoveSection("sectionDistance");
            if (!UserProfile.FeatureAllowed("meal")) { doc.RemoveSection("sectionMealLbl"); doc.RemoveSection("sectionMealVal"); }
            // sectionAgencyName is removed on every call, whatever the model's flags.
            doc.RemoveSection("sectionAgencyName");
        }
    }
}
