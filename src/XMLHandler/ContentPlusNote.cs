/*
 * Downloads a remote XML list of notes and turns each /contentplus/note element into a
 * ContentPlusNote. The id attribute is read as an integer, and the title, agency name, target
 * country codes, target destination codes and content come from child elements. Load blocks until
 * download and parsing finish and returns a new list on each call.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace XMLHandler
{
    // keeps the notes from the ContentPlusDataSource.xml file
    public class ContentPlusNote
    {
        public int NoteID { get; set; }
        public string NoteTitle { get; set; }
        public string Agency { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public string TargetCountries { get; set; }
        public string TargetDestinations { get; set; }
        public string Content { get; set; }

        /// <summary>
        /// Network, XML parse and missing-node errors all propagate to the caller, so no partial
        /// list is ever returned.
        /// </summary>
        public static List<ContentPlusNote> Load(string fileName = "ContentPlusDataSource.xml")
        {
            var contentPlusNotes = new List<ContentPlusNote>();

            // public list of Travelport notes
            XmlDocument doc = new XmlDocument();
            // The file of this name is fetched over https from the distributor's download folder.
            doc.Load("https://ftp.content-distributor.example/download/mt/" + fileName);
            var root = doc.DocumentElement;
            // The absolute path only matches note elements directly under a contentplus root; a
            // file with any other root yields an empty list.
            XmlNodeList notes = root.SelectNodes("/contentplus/note");
            
            
            foreach (XmlNode note in notes)
            {
                // A note lacking the id attribute or any of the five child elements throws
                // NullReferenceException, and a non-numeric id throws FormatException. Either one
                // ends the whole load.
                var contentPlusNote = new ContentPlusNote
                {
                    NoteID = Convert.ToInt32(note.Attributes["id"].Value),
                    NoteTitle = note.SelectSingleNode("title").InnerText,
                    Agency = note.SelectSingleNode("agencyname").InnerText,
                    TargetCountries = note.SelectSingleNode("target/countrycodes").InnerText,
                    TargetDestinations = note.SelectSingleNode("target/destinationcodes").InnerText,
                    Content = note.SelectSingleNode("content").InnerText,
                };
                contentPlusNotes.Add(contentPlusNote);
            }

            return contentPlusNotes;
        }
    }
}
