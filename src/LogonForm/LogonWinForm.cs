/*
 * Logon dialog that asks the web service for a user id and, on success, writes it to the registry
 * under ThisAddIn.KeyName and closes with OK. When the call throws or returns 0, the dialog shows
 * a message and stays open, so the user can try again or cancel.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using OutlookPlugin.wbService;

namespace OutlookPlugin.LogonForm
{
    /// <summary>
    /// Logs the user on to the web service and stores the user id where ImportUserControl reads it:
    /// in the registry value UID when remembered, else in tmpUID.
    /// </summary>
    public class LogonWinForm : Form
    {
        private readonly Service wbServices;
        private TextBox tbxUserName;
        private TextBox tbxPassword;
        private CheckBox cbxRemember;
        private Button btnLogon;
        private Button btnCancel;

        public LogonWinForm(Service wbServices)
        {
            this.wbServices = wbServices;
            InitializeComponent();
        }

        private void btnLogon_Click(object sender, EventArgs e)
        {
            int userId;
            try
            {
                userId = wbServices.Logon(tbxUserName.Text, tbxPassword.Text);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Logon");
                return;
            }

            if (userId == 0)
            {
                MessageBox.Show("Wrong user name or password", "Logon");
                return;
            }

            // CreateSubKey opens the key, or creates it when it is missing. The id is stored as a
            // string, which ThisAddIn.GetUserId turns back into a number with int.Parse.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ThisAddIn.KeyName))
            {
                key.SetValue(cbxRemember.Checked ? "UID" : "tmpUID", userId.ToString());
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            tbxUserName = new TextBox { Name = "tbxUserName", Location = new System.Drawing.Point(100, 12), Width = 170 };
            tbxPassword = new TextBox { Name = "tbxPassword", Location = new System.Drawing.Point(100, 40), Width = 170, UseSystemPasswordChar = true };
            cbxRemember = new CheckBox { Name = "cbxRemember", Location = new System.Drawing.Point(100, 68), Width = 170, Text = "Remember me" };
            btnLogon = new Button { Name = "btnLogon", Location = new System.Drawing.Point(114, 100), Text = "Log on" };
            btnCancel = new Button { Name = "btnCancel", Location = new System.Drawing.Point(195, 100), Text = "Cancel", DialogResult = DialogResult.Cancel };
            btnLogon.Click += btnLogon_Click;
            Controls.AddRange(new Control[]
            {
                new Label { Location = new System.Drawing.Point(12, 15), Width = 85, Text = "User name" },
                new Label { Location = new System.Drawing.Point(12, 43), Width = 85, Text = "Password" },
                tbxUserName, tbxPassword, cbxRemember, btnLogon, btnCancel
            });
            AcceptButton = btnLogon;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(284, 135);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Log on";
        }
    }
}
