using System;
using System.Collections.Generic;
using COMMON;
using Microsoft.Win32;
using OutlookPlugin.DatabaseCreateForm;
using OutlookPlugin.ImportForm;
using OutlookPlugin.LogonForm;
using OutlookPlugin.wbService;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace OutlookPlugin
{
    /// <summary>
    /// The add-in class that Outlook loads: Outlook hands in its Application, calls ThisAddIn_Startup,
    /// and calls Import from the button it shows for the selected mails.
    /// </summary>
    public class ThisAddIn
    {
        // The key that ImportUserControl's currentKey field opens.
        internal const string KeyName = @"SOFTWARE\WorkBook\Outlook";

        public Application Application { get; set; }

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                // A logon that was not remembered lasts one Outlook session.
                key.SetValue("tmpUID", "0");
            }
        }

        public void Import()
        {
            var facade = new Facade();
            List<Database> databases = facade.GetDatabaseListe();
            if (databases.Count == 0)
            {
                using (var createForm = new DatabaseCreateWinForm(facade.LoadWebService()))
                {
                    createForm.ShowDialog();
                }
                databases = facade.GetDatabaseListe();
            }

            if (databases.Count == 0)
            {
                return;
            }

            Database database;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                database = databases.Find(d => d.Name == (string)key.GetValue("lastKnowConnectionString")) ?? databases[0];
                key.SetValue("lastKnowConnectionString", database.Name);
            }

            Service service = facade.LoadWebService();
            int userId = GetUserId();
            service.SetConnection(database, userId);
            if (userId == 0)
            {
                using (var logonForm = new LogonWinForm(service))
                {
                    logonForm.ShowDialog();
                }
                userId = GetUserId();
                if (userId == 0)
                {
                    return;
                }
            }
            ShowImportForm(service, userId);
        }

        // Read from a newly opened key, as the logon form writes through a key of its own.
        private static int GetUserId()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName))
            {
                int userId = int.Parse(key.GetValue("UID", "0").ToString());
                return userId != 0 ? userId : int.Parse(key.GetValue("tmpUID", "0").ToString());
            }
        }

        // Kept apart from Import, so that Import runs where the import window's WPF can't be loaded.
        private void ShowImportForm(Service service, int userId)
        {
            using (var importForm = new ImportWinForm(service, Application.ActiveExplorer().Selection, Application))
            {
                importForm.UpdateTitle(userId);
                importForm.ShowDialog();
            }
        }
    }
}
