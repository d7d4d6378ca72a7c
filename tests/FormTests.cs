/*
 * Drives the add-in's Windows Forms dialogs directly, filling controls by name and pressing
 * buttons: logon, adding a database, deleting one, and the about box. Each test starts from
 * TestSupport.Reset, so the database list and the registry key are empty. A message box is closed
 * by an idle handler registered before the click that raises it, and its caption shows which box
 * appeared. Logon checks the user against the test server from TestSupport.
 */
using System.Linq;
using System.Windows.Forms;
using COMMON;
using OutlookPlugin.AboutForm;
using OutlookPlugin.DatabaseCreateForm;
using OutlookPlugin.DatabaseSelectForm;
using OutlookPlugin.LogonForm;
using OutlookPlugin.wbService;
using Xunit;

public class FormTests
{
    public FormTests()
    {
        TestSupport.Reset();
    }

    /// <summary>
    /// Fills the user name "bo", the password and the remember box, then clicks logon. The form is
    /// returned because its visibility is the result: it stays visible when logon is refused and is
    /// hidden when it succeeds.
    /// </summary>
    private static Form LogOn(string password, bool remember)
    {
        var service = new Service();
        service.SetConnection(TestSupport.Server, 0);
        var form = new LogonWinForm(service);
        form.Show();
        form.Controls["tbxUserName"].Text = "bo";
        form.Controls["tbxPassword"].Text = password;
        ((CheckBox)form.Controls["cbxRemember"]).Checked = remember;
        TestSupport.Click(form, "btnLogon");
        return form;
    }

    [Fact]
    public void LogonRefusesAWrongPasswordAndStoresTheUserWhereAsked()
    {
        // Registered before the click because the box blocks the click until it is closed; the
        // handler closes it from the box's own loop, so message() only reads the caption after the
        // click returns.
        var message = TestSupport.CloseMessageBox();
        var refused = LogOn("wrong", true);
        Assert.Equal("Logon", message());
        Assert.True(refused.Visible);
        Assert.Null(TestSupport.RegistryValue("UID"));
        refused.Close();

        // The right password with remember set stores the user id as "UID" and leaves "tmpUID"
        // unset; without remember the same id goes to "tmpUID" instead.
        Assert.False(LogOn("bo2", true).Visible);
        Assert.Equal("2", TestSupport.RegistryValue("UID"));
        Assert.Null(TestSupport.RegistryValue("tmpUID"));

        LogOn("bo2", false);
        Assert.Equal("2", TestSupport.RegistryValue("tmpUID"));
    }

    [Fact]
    public void DatabaseCreateRefusesAnEmptyFieldAndSavesAFilledOne()
    {
        var form = new DatabaseCreateWinForm(new Service());
        form.Show();
        form.Controls["tbxName"].Text = "Test";
        var message = TestSupport.CloseMessageBox();
        // The address is still empty, so saving shows the "Add database" box and stores nothing.
        TestSupport.Click(form, "btnSave");
        Assert.Equal("Add database", message());
        Assert.Empty(new Facade().GetDatabaseListe());

        form.Controls["tbxAddress"].Text = TestSupport.Server.Address;
        TestSupport.Click(form, "btnSave");
        var saved = new Facade().GetDatabaseListe().Single();
        Assert.Equal("Test", saved.Name);
        Assert.Equal(TestSupport.Server.Address, saved.Address);
    }

    [Fact]
    public void DatabaseSelectDeletesTheChosenDatabase()
    {
        new Facade().AddDatabase(new Database { Name = "One", Address = "a" });
        new Facade().AddDatabase(new Database { Name = "Two", Address = "b" });
        var form = new DatabaseSelectWinForm(new Service());
        form.Show();
        ((ListBox)form.Controls["lbxDatabases"]).SelectedItem = "One";
        TestSupport.Click(form, "btnDelete");
        Assert.Equal("Two", new Facade().GetDatabaseListe().Single().Name);
        form.Close();
    }

    [Fact]
    public void AboutShowsTheAddInNameAndVersion()
    {
        var version = typeof(AboutBoxWB).Assembly.GetName().Version.ToString();
        var text = new AboutBoxWB().Controls["lblProduct"].Text;
        Assert.Contains("OutlookPlugin", text);
        Assert.Contains(version, text);
    }
}
