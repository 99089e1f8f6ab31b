using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace WelviRio.Extensions
{
    public static class XDocumentExtensions
    {
        /// <summary>
        /// Removes the first element anywhere in the document whose id attribute matches; a missing
        /// id is a no-op. A single-string call binds to this overload rather than the params one.
        /// </summary>
        public static void RemoveSection( this XDocument doc, string sectionId )
        {
            var element = doc.GetElementById( sectionId );
            if ( element != null ) element.Remove(); //If the element does not exist, do not throw an exception
        }

        public static void RemoveSection( this XDocument doc, params string[] sectionIds )
        {
            foreach (string sectionId in sectionIds)
            {
                var element = doc.GetElementById(sectionId);
                if (element != null) element.Remove(); //If the element does not exist, do not throw an exception
            }
        }

        /// <summary>
        /// Attempts to get an Xml element by its id element. Returns null if element not found
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static XElement GetElementById( this XDocument doc, string id )
        {
            // The id sits inside single quotes in the XPath, so an id containing an apostrophe
            // makes the expression invalid and it throws. A document with no root throws as well.
            return doc.Root.XPathSelectElement( string.Format( "//*[@id='{0}']", id ) );            
        }
        /// <summary>
        /// Attempts to get an Xml element by its element name. Returns null if element not found
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static XElement GetElementByName(this XDocument doc, string name)
        {
            // local-name() ignores namespaces, so a namespaced element matches by its bare name.
            return doc.Root.XPathSelectElement("//*[local-name()='" + name +"']");
        }
        /// <summary>
        /// Attempts to get an Xml value by its element name. Throws exception if element not found
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="elementName"></param>
        /// <returns></returns>
        public static string GetElementValue(this XDocument doc, string elementName)
        {
            // elementName is used as a raw XPath step. Unlike GetElementByName, namespaced
            // elements do not match without a prefix.
            var element = doc.Root.XPathSelectElement("//" + elementName);
            if (element == null) throw new ArgumentException("Could not find xml element: " + elementName);
            return element.Value;
        }

        /// <summary>
        /// Attempts to get an Xml element by its id element. Returns null if element not found
        /// </summary>
        /// <param name="element"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static XElement GetElementById( this XElement element, string id )
        {
            return element.XPathSelectElement( string.Format( ".//*[@id='{0}']", id ) );
        }

        public static XDocument EnsureElementsExist(this XDocument doc, Dictionary<string, string> elementNameAndValue)
        {
            foreach (var element in elementNameAndValue)
            {
                // Only direct children of a root named "configuration" count as existing. Existing
                // values are never overwritten.
                var elements = doc.Elements("configuration").Elements(element.Key);
                var elementExists = elements.Any();
                if (!elementExists) doc.Root.Add(new XElement(element.Key, element.Value));
            }
            return doc;
        }
    }
}
