// The client of the job server's web service, in the shape of a web-reference proxy.
using System.ComponentModel;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using COMMON;

namespace OutlookPlugin.wbService
{
    [WebServiceBinding(Name = "ServiceSoap", Namespace = "http://tempuri.org/")]
    public partial class Service : SoapHttpClientProtocol
    {
        /// <summary>
        /// Created on the first asynchronous call and reused afterwards. InvokeAsync posts it back
        /// on the caller's synchronization context when the request ends.
        /// </summary>
        private SendOrPostCallback Outlook2010TreeViewDataOperationCompleted;

        /// <summary>
        /// Raised with the rows or the error of an asynchronous Outlook2010TreeViewData call; when
        /// no handler is attached, the result is dropped.
        /// </summary>
        public event Outlook2010TreeViewDataCompletedEventHandler Outlook2010TreeViewDataCompleted;

        /// <summary>Points the client at the database's web service and tells the server who works (0: nobody yet).</summary>
        [SoapDocumentMethod("http://tempuri.org/SetConnection")]
        public void SetConnection(Database database, int userId)
        {
            // Url is set before the call, so this request and every later request of this client
            // go to the chosen database's address.
            this.Url = database.Address;
            this.Invoke("SetConnection", new object[] { database, userId });
        }

        /// <summary>The user's id, or 0 when the server refuses the logon.</summary>
        [SoapDocumentMethod("http://tempuri.org/Logon")]
        public int Logon(string userName, string password)
        {
            // Invoke returns the response values as an array whose element 0 is the return value,
            // unboxed here to int; the other methods read their results the same way.
            return (int)this.Invoke("Logon", new object[] { userName, password })[0];
        }

        /// <summary>
        /// Synchronous form: it blocks until the server returns all rows as one flat array.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/Outlook2010TreeViewData")]
        public Data[] Outlook2010TreeViewData(bool showClosed)
        {
            return (Data[])this.Invoke("Outlook2010TreeViewData", new object[] { showClosed })[0];
        }

        /// <summary>
        /// Passes null as the user state, which the completion event then carries as its UserState.
        /// </summary>
        public void Outlook2010TreeViewDataAsync(bool showClosed)
        {
            this.Outlook2010TreeViewDataAsync(showClosed, null);
        }

        public void Outlook2010TreeViewDataAsync(bool showClosed, object userState)
        {
            if (this.Outlook2010TreeViewDataOperationCompleted == null)
            {
                this.Outlook2010TreeViewDataOperationCompleted = new SendOrPostCallback(this.OnOutlook2010TreeViewDataOperationCompleted);
            }
            // Returns at once, and the results arrive through
            // OnOutlook2010TreeViewDataOperationCompleted. SoapHttpClientProtocol rejects a second
            // pending call with the same userState, null included, so calls that overlap need
            // distinct states.
            this.InvokeAsync("Outlook2010TreeViewData", new object[] { showClosed }, this.Outlook2010TreeViewDataOperationCompleted, userState);
        }

        private void OnOutlook2010TreeViewDataOperationCompleted(object arg)
        {
            if (this.Outlook2010TreeViewDataCompleted != null)
            {
                // arg is the InvokeCompletedEventArgs that InvokeAsync hands to the callback.
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                // Results, Error, Cancelled and UserState are copied into typed event args, so
                // handlers read a Data[] through Result instead of an object[].
                this.Outlook2010TreeViewDataCompleted(this, new Outlook2010TreeViewDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod("http://tempuri.org/GetUNCFolderJob")]
        public string GetUNCFolderJob(int jobId)
        {
            return (string)this.Invoke("GetUNCFolderJob", new object[] { jobId })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetUNCFolderRes")]
        public string GetUNCFolderRes(int resourceId)
        {
            return (string)this.Invoke("GetUNCFolderRes", new object[] { resourceId })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetSubfolderForFolder")]
        public Folder GetSubfolderForFolder(string path)
        {
            // Returns the folder as one Folder whose subFolder array nests further Folders, so the
            // whole tree comes back in a single response.
            return (Folder)this.Invoke("GetSubfolderForFolder", new object[] { path })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetSubFolderErrorsCount")]
        public int GetSubFolderErrorsCount()
        {
            return (int)this.Invoke("GetSubFolderErrorsCount", new object[0])[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetMailFormat")]
        public int GetMailFormat()
        {
            return (int)this.Invoke("GetMailFormat", new object[0])[0];
        }

        /// <summary>Answers "unc|fileName|True or False|savedBy": whether a mail with this subject was saved before, and by whom.</summary>
        [SoapDocumentMethod("http://tempuri.org/Outlook2010GetFileUNC")]
        public string Outlook2010GetFileUNC([XmlElement(IsNullable = true)] int? resourceId, [XmlElement(IsNullable = true)] int? jobId, string subject, int mailFormat, string subFolder)
        {
            // Because of IsNullable, a null id is sent as an xsi:nil element, so the server can
            // tell a missing id from 0.
            return (string)this.Invoke("Outlook2010GetFileUNC", new object[] { resourceId, jobId, subject, mailFormat, subFolder })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/DirectoryExist")]
        public bool DirectoryExist(string path)
        {
            return (bool)this.Invoke("DirectoryExist", new object[] { path })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/FreeSpaceOnPath")]
        public bool FreeSpaceOnPath(ulong size, string path)
        {
            // A ulong is serialized as xs:unsignedLong, so sizes beyond the int range pass
            // unchanged.
            return (bool)this.Invoke("FreeSpaceOnPath", new object[] { size, path })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/WriteAccessOnPath")]
        public bool WriteAccessOnPath(string path)
        {
            return (bool)this.Invoke("WriteAccessOnPath", new object[] { path })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SaveMail")]
        public bool SaveMail(string base64String, string path)
        {
            // The file content travels as base64 inside the SOAP body and grows by a third on the
            // wire; for example, 3 MB of mail become 4 MB of text.
            return (bool)this.Invoke("SaveMail", new object[] { base64String, path })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/CreateFolder")]
        public void CreateFolder(string path)
        {
            // Invoke's empty result is ignored, but a fault from the server is still thrown as a
            // SoapException.
            this.Invoke("CreateFolder", new object[] { path });
        }

        [SoapDocumentMethod("http://tempuri.org/Outlook2010SaveEmailRecordToDatabase")]
        public void Outlook2010SaveEmailRecordToDatabase([XmlElement(IsNullable = true)] int? resourceId, [XmlElement(IsNullable = true)] int? jobId,
            string fromAddress, string senderName, string receivedBy, string cc, string receivedDateText, System.DateTime receivedDate,
            string subject, string body, string htmlBody, int attachmentsCount, int reserved1, int reserved2,
            string fileName, string subFolder, string path, int mailFormat, int reserved3, int size)
        {
            // The values must follow the method's own parameter order, because Invoke serializes
            // them by position against this method's signature.
            this.Invoke("Outlook2010SaveEmailRecordToDatabase", new object[] { resourceId, jobId, fromAddress, senderName, receivedBy, cc, receivedDateText, receivedDate,
                subject, body, htmlBody, attachmentsCount, reserved1, reserved2, fileName, subFolder, path, mailFormat, reserved3, size });
        }
    }

    /// <summary>
    /// XmlType places Data in the service's XML namespace, so the response elements bind to it.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class Data
    {
        public int RootId { get; set; }
        public int ParentId { get; set; }

        /// <summary>1 a group, 2 a resource, 3 a job.</summary>
        public int DataType { get; set; }
        public int ItemId { get; set; }
        public string DescrText { get; set; }

        /// <summary>DescrText as UTF-16 bytes.</summary>
        public byte[] DescrTextByte { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class Folder
    {
        /// <summary>
        /// The lower-case names stay as they are, because XmlSerializer uses them as element names;
        /// renaming them would stop responses from binding.
        /// </summary>
        public string name { get; set; }
        public string fullname { get; set; }
        public Folder[] subFolder { get; set; }
    }

    public delegate void Outlook2010TreeViewDataCompletedEventHandler(object sender, Outlook2010TreeViewDataCompletedEventArgs e);

    public class Outlook2010TreeViewDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// The raw object[] from the invoke; only element 0, the Data[] return value, is read.
        /// </summary>
        private readonly object[] results;

        /// <summary>
        /// Internal, so only the proxy creates these args.
        /// </summary>
        internal Outlook2010TreeViewDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public Data[] Result
        {
            get
            {
                // Throws when the call failed or was cancelled: a TargetInvocationException
                // wrapping Error, or an InvalidOperationException. Handlers should therefore check
                // Error and Cancelled before reading Result.
                this.RaiseExceptionIfNecessary();
                // Element 0 is cast to Data[] without a check; that holds whenever the call
                // succeeded.
                return (Data[])this.results[0];
            }
        }
    }
}
