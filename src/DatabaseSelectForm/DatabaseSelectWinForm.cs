/*
 * Dialog that fills a list box with the database names read from db.xml. Delete removes the
 * selected name from both the file and the list; with no row selected, Delete does nothing.
 */
using System;
using System.Windows.Forms;
using COMMON;
using OutlookPlugin.wbService;

namespace OutlookPlugin.DatabaseSelectForm
{
    /// <summary>Lists the databases and deletes the chosen one.</summary>
    public class DatabaseSelectWinForm : Form
    {
        private ListBox lbxDatabases;
        private Button btnDelete;
        private Button btnClose;

        public DatabaseSelectWinForm(Service wbServices)
        {
            InitializeComponent();
            foreach (Database database in new Facade().GetDatabaseListe())
            {
                lbxDatabases.Items.Add(database.Name);
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lbxDatabases.SelectedItem != null)
            {
                // Deletion goes by name, so every saved entry with that name is removed, while the
                // list box drops only the selected row.
                new Facade().DeleteDatabase(lbxDatabases.SelectedItem.ToString());
                lbxDatabases.Items.Remove(lbxDatabases.SelectedItem);
            }
        }

        private void InitializeComponent()
        {
            lbxDatabases = new ListBox { Name = "lbxDatabases", Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(260, 120) };
            btnDelete = new Button { Name = "btnDelete", Location = new System.Drawing.Point(116, 140), Text = "Delete" };
            btnClose = new Button { Name = "btnClose", Location = new System.Drawing.Point(197, 140), Text = "Close", DialogResult = DialogResult.Cancel };
            btnDelete.Click += btnDelete_Click;
            Controls.AddRange(new Control[] { lbxDatabases, btnDelete, btnClose });
            CancelButton = btnClose;
            ClientSize = new System.Drawing.Size(284, 175);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Delete database";
        }
    }
}
