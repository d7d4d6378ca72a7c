// Stand-in for the job server: a small working replacement of the SOAP web service that the add-in calls.
// It serves the jobs, resources and users of data.json, keeps each job's and resource's folder under the
// folder that --root names, and keeps the saved mail records in memory.
// Run: dotnet JobServer.dll --urls http://127.0.0.1:5180 --root /tmp/jobserver
using System.ServiceModel;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using SoapCore;

var builder = WebApplication.CreateBuilder(args);
string root = Path.GetFullPath(builder.Configuration["root"] ?? Path.Combine(Path.GetTempPath(), "jobserver"));
var data = JsonSerializer.Deserialize<JobData>(File.ReadAllText(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
builder.Services.AddSoapCore();
builder.Services.AddSingleton<IService>(new JobService(data, root));
var app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<IService>("/Service.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
app.Run();

public class JobData
{
    public int MailFormat { get; set; }
    public List<User> Users { get; set; }
    public List<TreeItem> Tree { get; set; }
}

public record User(int Id, string Name, string Password);

public record TreeItem(int RootId, int ParentId, int DataType, int ItemId, string Text, bool Closed);

public record MailRecord(int? ResourceId, int? JobId, string Subject, int UserId);

[XmlType(Namespace = "http://tempuri.org/")]
public class Data
{
    public int RootId { get; set; }
    public int ParentId { get; set; }
    public int DataType { get; set; }
    public int ItemId { get; set; }
    public string DescrText { get; set; }
    public byte[] DescrTextByte { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class Folder
{
    public string name { get; set; }
    public string fullname { get; set; }
    public Folder[] subFolder { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class Database
{
    public string Name { get; set; }
    public string Address { get; set; }
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public interface IService
{
    [OperationContract] void SetConnection(Database database, int userId);
    [OperationContract] int Logon(string userName, string password);
    [OperationContract] Data[] Outlook2010TreeViewData(bool showClosed);
    [OperationContract] string GetUNCFolderJob(int jobId);
    [OperationContract] string GetUNCFolderRes(int resourceId);
    [OperationContract] Folder GetSubfolderForFolder(string path);
    [OperationContract] int GetSubFolderErrorsCount();
    [OperationContract] int GetMailFormat();
    [OperationContract] string Outlook2010GetFileUNC(int? resourceId, int? jobId, string subject, int mailFormat, string subFolder);
    [OperationContract] bool DirectoryExist(string path);
    [OperationContract] bool FreeSpaceOnPath(ulong size, string path);
    [OperationContract] bool WriteAccessOnPath(string path);
    [OperationContract] bool SaveMail(string base64String, string path);
    [OperationContract] void CreateFolder(string path);
    [OperationContract] void Outlook2010SaveEmailRecordToDatabase(int? resourceId, int? jobId,
        string fromAddress, string senderName, string receivedBy, string cc, string receivedDateText, DateTime receivedDate,
        string subject, string body, string htmlBody, int attachmentsCount, int reserved1, int reserved2,
        string fileName, string subFolder, string path, int mailFormat, int reserved3, int size);
}

public class JobService : IService
{
    // Folders deeper than this below the folder asked for are skipped, and counted.
    private const int MaxDepth = 5;

    private readonly JobData data;
    private readonly string root;
    private readonly List<MailRecord> records = new List<MailRecord>();
    private int userId;
    private int subFolderErrors;

    public JobService(JobData data, string root)
    {
        this.data = data;
        this.root = root;
        foreach (var item in data.Tree.Where(t => t.DataType != 1))
        {
            Directory.CreateDirectory(ItemFolder(item.DataType, item.ItemId));
        }
    }

    // Paths sent with backslashes are taken as this machine's paths.
    private static string Local(string path) => path.Replace('\\', Path.DirectorySeparatorChar);

    private string ItemFolder(int dataType, int itemId) => Path.Combine(root, dataType == 3 ? "Jobs" : "Resources", itemId.ToString());

    public void SetConnection(Database database, int userId) => this.userId = userId;

    public int Logon(string userName, string password)
    {
        var user = data.Users.Find(u => u.Name == userName && u.Password == password);
        return user == null ? 0 : userId = user.Id;
    }

    public Data[] Outlook2010TreeViewData(bool showClosed) => data.Tree
        .Where(t => showClosed || !t.Closed)
        .Select(t => new Data { RootId = t.RootId, ParentId = t.ParentId, DataType = t.DataType, ItemId = t.ItemId, DescrTextByte = Encoding.Unicode.GetBytes(t.Text) })
        .ToArray();

    public string GetUNCFolderJob(int jobId) => ItemFolder(3, jobId);

    public string GetUNCFolderRes(int resourceId) => ItemFolder(2, resourceId);

    public Folder GetSubfolderForFolder(string path)
    {
        subFolderErrors = 0;
        return ReadFolder(new DirectoryInfo(Local(path)), 0);
    }

    private Folder ReadFolder(DirectoryInfo directory, int depth)
    {
        var subFolders = new List<Folder>();
        foreach (var sub in directory.EnumerateDirectories().OrderBy(d => d.Name))
        {
            if (depth == MaxDepth)
            {
                subFolderErrors++;
                continue;
            }
            subFolders.Add(ReadFolder(sub, depth + 1));
        }
        return new Folder { name = directory.Name, fullname = directory.FullName, subFolder = subFolders.ToArray() };
    }

    public int GetSubFolderErrorsCount() => subFolderErrors;

    public int GetMailFormat() => data.MailFormat;

    /// <summary>Answers "folder|fileName|True or False|savedBy".</summary>
    public string Outlook2010GetFileUNC(int? resourceId, int? jobId, string subject, int mailFormat, string subFolder)
    {
        string folder = jobId != null ? ItemFolder(3, jobId.Value) : ItemFolder(2, resourceId.Value);
        if (!string.IsNullOrEmpty(subFolder))
        {
            folder = Path.Combine(folder, Local(subFolder));
        }

        string name = Regex.Replace(subject ?? "", @"[\\/:*?""<>|\x00-\x1f]", "_");
        string extension = mailFormat == 3 ? ".mht" : ".msg";
        string fileName = name + extension;
        var saved = records.LastOrDefault(r => r.ResourceId == resourceId && r.JobId == jobId && r.Subject == subject);
        for (int i = 2; saved != null && File.Exists(Path.Combine(folder, fileName)); i++)
        {
            fileName = string.Format("{0} ({1}){2}", name, i, extension);
        }
        string savedBy = saved == null ? "" : data.Users.Find(u => u.Id == saved.UserId)?.Name ?? "";
        return string.Join("|", folder, fileName, saved != null, savedBy);
    }

    public bool DirectoryExist(string path) => Directory.Exists(Local(path));

    public bool FreeSpaceOnPath(ulong size, string path) => (ulong)new DriveInfo(Local(path)).AvailableFreeSpace >= size;

    public bool WriteAccessOnPath(string path)
    {
        try
        {
            string probe = Path.Combine(Local(path), Path.GetRandomFileName());
            File.WriteAllBytes(probe, new byte[0]);
            File.Delete(probe);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool SaveMail(string base64String, string path)
    {
        try
        {
            File.WriteAllBytes(Local(path), Convert.FromBase64String(base64String));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void CreateFolder(string path) => Directory.CreateDirectory(Local(path));

    public void Outlook2010SaveEmailRecordToDatabase(int? resourceId, int? jobId,
        string fromAddress, string senderName, string receivedBy, string cc, string receivedDateText, DateTime receivedDate,
        string subject, string body, string htmlBody, int attachmentsCount, int reserved1, int reserved2,
        string fileName, string subFolder, string path, int mailFormat, int reserved3, int size)
    {
        records.Add(new MailRecord(resourceId, jobId, subject, userId));
    }
}
