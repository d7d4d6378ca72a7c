/*
 * Dialog that takes a name and a web-service address. Once both are non-empty, it appends them as
 * a Database to db.xml through Facade and closes with OK; Cancel closes without saving.
 */
using System;
using System.Windows.Forms;
using COMMON;
using OutlookPlugin.wbService;

namespace OutlookPlugin.DatabaseCreateForm
{
    /// <summary>Adds a database: its name and the address of its web service.</summary>
    public class DatabaseCreateWinForm : Form
    {
        private TextBox tbxName;
        private TextBox tbxAddress;
        private Button btnSave;
        private Button btnCancel;

        public DatabaseCreateWinForm(Service wbServices)
        {
            InitializeComponent();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (tbxName.Text == "" || tbxAddress.Text == "")
            {
                MessageBox.Show("Fill in both the name and the address", "Add database");
                return;
            }

            // A name already in the list is added again as a second entry.
            new Facade().AddDatabase(new Database { Name = tbxName.Text, Address = tbxAddress.Text });
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            tbxName = new TextBox { Name = "tbxName", Location = new System.Drawing.Point(100, 12), Width = 270 };
            tbxAddress = new TextBox { Name = "tbxAddress", Location = new System.Drawing.Point(100, 40), Width = 270 };
            btnSave = new Button { Name = "btnSave", Location = new System.Drawing.Point(214, 72), Text = "Save" };
            btnCancel = new Button { Name = "btnCancel", Location = new System.Drawing.Point(295, 72), Text = "Cancel", DialogResult = DialogResult.Cancel };
            btnSave.Click += btnSave_Click;
            Controls.AddRange(new Control[]
            {
                new Label { Location = new System.Drawing.Point(12, 15), Width = 85, Text = "Name" },
                new Label { Location = new System.Drawing.Point(12, 43), Width = 85, Text = "Address" },
                tbxName, tbxAddress, btnSave, btnCancel
            });
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(384, 107);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Add database";
        }
    }
}
