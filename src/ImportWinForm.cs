/*
 * Windows Forms dialog that fills itself with an ElementHost and puts into it a WPF
 * ImportUserControl, built from the web-service client, the selected mails and the Outlook
 * application.
 */
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Office.Interop.Outlook;
using OutlookPlugin.wbService;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace OutlookPlugin.ImportForm
{
    /// <summary>
    /// The window that holds ImportUserControl; the control reaches it through its ElementHost's Parent.
    /// </summary>
    public class ImportWinForm : Form
    {
        private ElementHost elementHost;

        public ImportWinForm(Service wbServices, Selection selectedMails, Application application)
        {
            InitializeComponent();
            elementHost.Child = new ImportUserControl(wbServices, selectedMails, application);
        }

        /// <summary>Shows the logged-on user in the title.</summary>
        public void UpdateTitle(int userId)
        {
            // Replaces the whole caption; for example, user 7 gives "Import e-mail - user 7".
            Text = string.Format("Import e-mail - user {0}", userId);
        }

        private void InitializeComponent()
        {
            elementHost = new ElementHost { Dock = DockStyle.Fill };
            ClientSize = new System.Drawing.Size(700, 500);
            Controls.Add(elementHost);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Import e-mail";
        }
    }
}
