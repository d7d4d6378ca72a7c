/*
 * Calls the web service through the add-in's Service client, connected to the test server, and
 * checks the files and answers it produces. LoadTree turns the event-based tree call into a
 * blocking one. The import test replays, step by step, what the import window does with one mail:
 * create a subfolder, ask for a file name, check the path, upload the saved mail and write its
 * record. It then asks again for the same subject to see that the record is found.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using COMMON;
using Microsoft.Office.Interop.Outlook;
using OutlookPlugin.wbService;
using Xunit;

/// <summary>The web service, called through the add-in's own client as ImportUserControl calls it.</summary>
public class ServiceTests
{
    private readonly Service service = new Service();

    public ServiceTests()
    {
        service.SetConnection(TestSupport.Server, 2);
    }

    private Data[] LoadTree(bool showClosed)
    {
        Data[] result = null;
        var arrived = new ManualResetEvent(false);
        // The handler is attached before the call starts so the completion cannot be missed.
        // Handlers from earlier calls stay attached but only set their own result and event.
        service.Outlook2010TreeViewDataCompleted += (sender, e) => { result = e.Result; arrived.Set(); };
        service.Outlook2010TreeViewDataAsync(showClosed);
        // WaitOne returns false after 10 000 ms, which fails the test instead of letting it hang.
        Assert.True(arrived.WaitOne(10000));
        return result;
    }

    [Fact]
    public void TreeDataArrivesWithClosedJobsOnlyWhenAsked()
    {
        var open = LoadTree(false);
        // DescrTextByte holds the description as UTF-16 bytes, hence Encoding.Unicode.
        Assert.Equal("Bakery Ørsted", Encoding.Unicode.GetString(open.Single(d => d.RootId == 5).DescrTextByte));
        Assert.DoesNotContain(open, d => d.ItemId == 1002);
        // Job 1002 is left out of the open tree and appears only when closed jobs are asked for.
        Assert.Contains(LoadTree(true), d => d.ItemId == 1002 && d.DataType == 3);
    }

    [Fact]
    public void ImportSavesTheMailIntoTheSubfolderAndTheRecordNamesWhoSavedIt()
    {
        // A folder added as AddNewSubFolder adds it, then chosen in the subfolder tree.
        string jobUnc = service.GetUNCFolderJob(1003);
        service.CreateFolder(string.Format("{0}\\{1}", jobUnc, "Mails"));
        Folder mails = service.GetSubfolderForFolder(new DirectoryInfo(jobUnc).FullName).subFolder.Single();
        // Keeps only the part of the full name after the job folder and its separator. For a job
        // folder "J" this turns "J\Mails" into "Mails".
        string subFolder = mails.fullname.Remove(0, jobUnc.Length + 1);

        // What btnImport_Click does with each mail.
        var mail = new MailItem { Subject = "Re: plans?", SenderName = "Eva", HTMLBody = "<p>Plans</p>" };
        string[] answer = service.Outlook2010GetFileUNC(null, 1003, mail.Subject, 3, subFolder).Split('|');
        // The answer has four parts split on '|': folder, file name, a flag and a name. The
        // subject's ':' and '?' become '_'. The flag is "False" and the name is empty because no
        // record exists yet.
        Assert.Equal(new[] { mails.fullname, "Re_ plans_.mht", "False", "" }, answer);
        Assert.True(service.DirectoryExist(answer[0]));
        Assert.True(service.FreeSpaceOnPath((ulong)mail.Size, answer[0]));
        Assert.True(service.WriteAccessOnPath(answer[0]));
        string tempPath = Path.GetTempFileName();
        mail.SaveAs(tempPath, OlSaveAsType.olMHTML);
        // The saved mail is sent as Base64 and written to folder\name, which the byte comparison
        // below confirms.
        Assert.True(service.SaveMail(Util.FileToBase64String(tempPath), string.Format(@"{0}\{1}", answer[0], answer[1])));
        service.Outlook2010SaveEmailRecordToDatabase(null, 1003, "", mail.SenderName, "", "", "", DateTime.Now, mail.Subject, "", mail.HTMLBody,
            0, 0, 0, answer[1], subFolder, answer[0], 3, 0, mail.Size);

        Assert.Equal(File.ReadAllBytes(tempPath), File.ReadAllBytes(Path.Combine(answer[0], answer[1])));
        string[] again = service.Outlook2010GetFileUNC(null, 1003, mail.Subject, 3, subFolder).Split('|');
        // Once the record exists, the same subject gives "True" and the user who saved it. The
        // file name returned then points to no file, so it differs from the one already saved.
        Assert.Equal(new[] { "True", "bo" }, again.Skip(2));
        Assert.False(File.Exists(Path.Combine(again[0], again[1])));
    }

    [Fact]
    public void SubfolderTreeSkipsFoldersBelowTheDepthLimit()
    {
        string resourceUnc = service.GetUNCFolderRes(8);
        // Creates seven nested folders below the resource folder. The tree returned stops five
        // levels down, and the service counts one error.
        service.CreateFolder(resourceUnc + @"\1\2\3\4\5\6\7");

        Folder folder = service.GetSubfolderForFolder(resourceUnc);
        int depth = 0;
        for (; folder.subFolder.Length > 0; depth++)
        {
            folder = folder.subFolder[0];
        }

        Assert.Equal(5, depth);
        Assert.Equal(1, service.GetSubFolderErrorsCount());
    }

    [Fact]
    public void PathChecksFailWhereNothingCanBeWritten()
    {
        string missing = service.GetUNCFolderJob(1001) + @"\missing";
        Assert.False(service.DirectoryExist(missing));
        Assert.False(service.WriteAccessOnPath(missing));
        Assert.False(service.SaveMail("", missing + @"\mail.msg"));
        // No path has ulong.MaxValue bytes free, so this check fails even on a folder that exists.
        Assert.False(service.FreeSpaceOnPath(ulong.MaxValue, service.GetUNCFolderJob(1001)));
    }
}
