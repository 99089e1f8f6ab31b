namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    
    /// <summary>
    /// Represents the collection of attachments of an item.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [Guid("0006303C-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface Attachments : System.Collections.IEnumerable
    {
        /// <summary>
        /// Adds a file, OLE object, or web link to an attachment collection.
        /// </summary>
        /// <param name="Source">Required. A String object that represents the path name of the attachment to be added. For merge messages this can be the text that will make up the attached text file.</param>
        /// <param name="Type">Optional. Various OlAttachmentType constants. The default value is olByValue, which means that the attached file or web link is a regular file attachment.</param>
        /// <param name="Position">Optional. An Object that represents the position of the attachment.</param>
        /// <param name="DisplayName">Optional. An Object that represents the string to be displayed below the attachment.</param>
        /// <returns>Attachment</returns>
        [DispId(101)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Attachment Add([In, MarshalAs(UnmanagedType.Struct)] object Source, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Type, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Position, [In, Optional, MarshalAs(UnmanagedType.Struct)] object DisplayName);
    }

    /// <summary>
    /// Represents a document or link to a document contained in an Outlook item.
    /// </summary>
    [ComImport]
    [Guid("00063007-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface Attachment
    {
    }

    /// <summary>
    /// The values must match Outlook's COM constants because they are passed to Outlook as they
    /// are.
    /// </summary>
    [TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlAttachmentType")]
    public enum OlAttachmentType
    {
        /// <summary>
        /// The sender wants the item attached to appear as a typical email attachment.
        /// </summary>
        olByValue = 1,
        /// <summary>
        /// The attachment is a shortcut to the location of the original file.
        /// </summary>
        olByReference = 4,
        /// <summary>
        /// The attachment is an Outlook item.
        /// </summary>
        olEmbeddeditem = 5,
        /// <summary>
        /// The sender wants the item attached to appear as an OLE document - used for embedded attachments.
        /// </summary>
        olOLE = 6
    }

    /// <summary>
    /// These numbers are Outlook's own COM values, so the gap between 7 and 11 has to stay.
    /// </summary>
    [TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlItemType")]
    public enum OlItemType
    {
        /// <summary>
        /// Mail item.
        /// </summary>
        olMailItem = 0,
        /// <summary>
        /// Appointment item.
        /// </summary>
        olAppointmentItem = 1,
        /// <summary>
        /// Contact item.
        /// </summary>
        olContactItem = 2,
        /// <summary>
        /// Task item.
        /// </summary>
        olTaskItem = 3,
        /// <summary>
        /// Journal item.
        /// </summary>
        olJournalItem = 4,
        /// <summary>
        /// Note item.
        /// </summary>
        olNoteItem = 5,
        /// <summary>
        /// Post item.
        /// </summary>
        olPostItem = 6,
        /// <summary>
        /// Distribution list item.
        /// </summary>
        olDistributionListItem = 7,
        /// <summary>
        /// Outlook MobileItem item.
        /// </summary>
        olMobileItemSMS = 11,
        /// <summary>
        /// MMS Item item.
        /// </summary>
        olMobileItemMMS = 12
    }
}
