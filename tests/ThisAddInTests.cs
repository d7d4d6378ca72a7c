/*
 * Starts the add-in on a stub Outlook whose active explorer has one selected mail, then runs
 * Import with dialogs answered by idle handlers from TestSupport. The constructor resets the
 * databases and registry before each test, and startup writes "tmpUID" as "0". Import succeeding
 * shows up as an exception that names the import window. Import failing or being cancelled shows
 * up as Import returning with the registry unchanged.
 */
using System;
using COMMON;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using OutlookPlugin;
using Xunit;

public class ThisAddInTests
{
    private readonly ThisAddIn addIn = new ThisAddIn { Application = new Application(new MailItem { Subject = "Offer" }) };

    public ThisAddInTests()
    {
        TestSupport.Reset();
        addIn.ThisAddIn_Startup(null, EventArgs.Empty);
    }

    [Fact]
    public void StartupCreatesTheKeyWithNoSessionLogon()
    {
        Assert.Equal("0", TestSupport.RegistryValue("tmpUID"));
    }

    [Fact]
    public void ImportLogsOnToTheLastUsedDatabaseThenOpensTheImportWindow()
    {
        // Two databases are stored; "lastKnowConnectionString" names "Test", so logon goes to the
        // test server rather than "Old". Logging on as anna leaves "1" in "tmpUID".
        new Facade().AddDatabase(new Database { Name = "Old", Address = "http://127.0.0.1:1/Service.asmx" });
        new Facade().AddDatabase(TestSupport.Server);
        using (var key = Registry.CurrentUser.CreateSubKey(TestSupport.KeyName))
        {
            key.SetValue("lastKnowConnectionString", "Test");
        }
        TestSupport.WhenShown("LogonWinForm", form =>
        {
            form.Controls["tbxUserName"].Text = "anna";
            form.Controls["tbxPassword"].Text = "anna1";
            TestSupport.Click(form, "btnLogon");
        });

        var error = Record.Exception(() => addIn.Import());

        Assert.Equal("1", TestSupport.RegistryValue("tmpUID"));
        // WPF, which the import window holds, does not run under Mono.
        Assert.Contains("OutlookPlugin.ImportForm.ImportWinForm", error.Message);
    }

    [Fact]
    public void ImportWithARememberedUserOpensTheImportWindowWithoutLogon()
    {
        new Facade().AddDatabase(TestSupport.Server);
        using (var key = Registry.CurrentUser.CreateSubKey(TestSupport.KeyName))
        {
            // A stored "UID" counts as a remembered user, so Import goes straight to the import
            // window.
            key.SetValue("UID", "2");
        }
        bool logonShown = false;
        TestSupport.WhenShown("LogonWinForm", form => { logonShown = true; form.Close(); });

        var error = Record.Exception(() => addIn.Import());

        Assert.False(logonShown);
        Assert.Contains("OutlookPlugin.ImportForm.ImportWinForm", error.Message);
    }

    [Fact]
    public void ImportStopsWhenNobodyLogsOn()
    {
        new Facade().AddDatabase(TestSupport.Server);
        TestSupport.WhenShown("LogonWinForm", form => TestSupport.Click(form, "btnCancel"));

        addIn.Import();

        // The database name is stored even though logon was cancelled, and "tmpUID" keeps the "0"
        // from startup.
        Assert.Equal("Test", TestSupport.RegistryValue("lastKnowConnectionString"));
        Assert.Equal("0", TestSupport.RegistryValue("tmpUID"));
    }

    [Fact]
    public void ImportWithoutDatabaseStopsWhenNoneIsAdded()
    {
        bool logonShown = false;
        // With no database stored, Import opens the create form first. Cancelling it ends Import
        // before any logon and before a connection name is stored.
        TestSupport.WhenShown("DatabaseCreateWinForm", form => TestSupport.Click(form, "btnCancel"));
        TestSupport.WhenShown("LogonWinForm", form => { logonShown = true; form.Close(); });

        addIn.Import();

        Assert.False(logonShown);
        Assert.Null(TestSupport.RegistryValue("lastKnowConnectionString"));
    }
}
