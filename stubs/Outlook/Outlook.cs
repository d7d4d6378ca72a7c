// Stand-in for Outlook, the host program that loads the add-in: a plain replacement of the few members
// of its interop assembly that the add-in calls, so that the add-in's code runs without Outlook.
// SaveAs writes the mail as plain text headers and body, not in Outlook's own file formats.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderDeletedItems = 3 }

    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olSmtpAddressEntry = 30 }

    public enum OlMailRecipientType { olTo = 1, olCC = 2 }

    public enum OlSaveAsType { olMSG = 3, olMHTML = 10 }

    public class Application
    {
        private readonly Explorer explorer;

        /// <summary>An Outlook whose active explorer has the given mails selected.</summary>
        public Application(params MailItem[] selectedMails)
        {
            explorer = new Explorer(new Selection(selectedMails), new NameSpace());
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }
    }

    public class Explorer
    {
        public Explorer(Selection selection, NameSpace session)
        {
            Selection = selection;
            Session = session;
        }

        public Selection Selection { get; private set; }
        public NameSpace Session { get; private set; }
    }

    public class NameSpace
    {
        private readonly Dictionary<OlDefaultFolders, MAPIFolder> folders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            if (!folders.ContainsKey(folderType))
            {
                folders[folderType] = new MAPIFolder();
            }
            return folders[folderType];
        }
    }

    public class MAPIFolder
    {
        public List<object> Items = new List<object>();
    }

    public class Selection : IEnumerable
    {
        private readonly List<object> items;

        public Selection(IEnumerable<object> items)
        {
            this.items = new List<object>(items);
        }

        public int Count { get { return items.Count; } }

        /// <summary>1-based, as Outlook's collections are.</summary>
        public object this[object index] { get { return items[(int)index - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class MailItem
    {
        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public AddressEntry Sender { get; set; } = new AddressEntry();
        public string ReceivedByName { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public Recipients Recipients { get; } = new Recipients();
        public Attachments Attachments { get; } = new Attachments();

        /// <summary>
        /// Outlook gives the stored item's size in bytes; this stub counts the UTF-8 bytes of its
        /// own text rendering.
        /// </summary>
        public int Size { get { return Encoding.UTF8.GetByteCount(Text(OlSaveAsType.olMSG)); } }

        public void SaveAs(string Path, object Type)
        {
            File.WriteAllText(Path, Text((OlSaveAsType)Type), Encoding.UTF8);
        }

        public object Move(MAPIFolder DestFldr)
        {
            // Outlook moves the item out of its folder and returns the moved item; this stub only
            // adds the same object to the destination list and leaves it in the selection.
            DestFldr.Items.Add(this);
            return this;
        }

        private string Text(OlSaveAsType type)
        {
            var text = new StringBuilder();
            text.AppendFormat("From: {0} <{1}>\r\n", SenderName, SenderEmailAddress);
            foreach (Recipient recipient in Recipients)
            {
                text.AppendFormat("{0}: {1}\r\n", recipient.Type == (int)OlMailRecipientType.olCC ? "Cc" : "To", recipient.Address);
            }
            text.AppendFormat("Subject: {0}\r\nDate: {1:R}\r\n", Subject, ReceivedTime);
            if (type == OlSaveAsType.olMHTML)
            {
                return text.Append("MIME-Version: 1.0\r\nContent-Type: text/html; charset=utf-8\r\n\r\n").Append(HTMLBody).ToString();
            }
            return text.Append("\r\n").Append(Body).ToString();
        }
    }

    public class AddressEntry
    {
        public OlAddressEntryUserType AddressEntryUserType { get; set; }
    }

    public class Recipients : List<Recipient>
    {
    }

    public class Recipient
    {
        public int Type { get; set; }
        public string Address { get; set; }
    }

    public class Attachments : List<string>
    {
    }
}
