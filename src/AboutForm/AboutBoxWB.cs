/*
 * Builds a fixed-size About dialog whose label shows the executing assembly's name and, on a
 * second line, its version; its single OK button serves as both the accept and the cancel button.
 */
using System.Reflection;
using System.Windows.Forms;

namespace OutlookPlugin.AboutForm
{
    /// <summary>Shows the add-in's name and version, read from its assembly.</summary>
    public class AboutBoxWB : Form
    {
        private Label lblProduct;
        private Button btnOK;

        public AboutBoxWB()
        {
            InitializeComponent();
            AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
            lblProduct.Text = string.Format("{0}{1}Version {2}", assembly.Name, System.Environment.NewLine, assembly.Version);
        }

        private void InitializeComponent()
        {
            lblProduct = new Label { Name = "lblProduct", Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(260, 40) };
            btnOK = new Button { Name = "btnOK", Location = new System.Drawing.Point(197, 60), Text = "OK", DialogResult = DialogResult.OK };
            Controls.AddRange(new Control[] { lblProduct, btnOK });
            AcceptButton = btnOK;
            CancelButton = btnOK;
            ClientSize = new System.Drawing.Size(284, 95);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "About";
        }
    }
}
