// Does Outlook's part and no more: an Outlook with three mails selected loads the add-in, and Import is clicked.
using System;
using Microsoft.Office.Interop.Outlook;
using OutlookPlugin;

static class Program
{
    [STAThread]
    static void Main()
    {
        var application = new Application(
            new MailItem { Subject = "Offer for the new website", SenderName = "Eva Lund", SenderEmailAddress = "eva@example.com", ReceivedTime = DateTime.Now, Body = "Please find our offer below." },
            new MailItem { Subject = "Re: Meeting on Friday", SenderName = "Bo Holm", ReceivedTime = DateTime.Now, Body = "Friday at ten suits me." },
            new MailItem { Subject = "Catalogue proofs", SenderName = "Print Shop", ReceivedTime = DateTime.Now, Body = "The proofs are ready." });

        var addIn = new ThisAddIn { Application = application };
        addIn.ThisAddIn_Startup(null, EventArgs.Empty);
        addIn.Import();
    }
}
