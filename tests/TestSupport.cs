using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using COMMON;
using Microsoft.Win32;
using Xunit;

// The forms, db.xml and the registry are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestSupport
{
    // The stand-in job server that the README's test command starts.
    public static readonly Database Server = new Database { Name = "Test", Address = "http://127.0.0.1:5180/Service.asmx" };

    public const string KeyName = @"SOFTWARE\WorkBook\Outlook";

    private static readonly List<EventHandler> handlers = new List<EventHandler>();

    /// <summary>Starts each test with no databases, no registry values and no form waited for.</summary>
    public static void Reset()
    {
        handlers.ForEach(handler => Application.Idle -= handler);
        handlers.Clear();
        foreach (var database in new Facade().GetDatabaseListe())
        {
            new Facade().DeleteDatabase(database.Name);
        }
        Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
    }

    public static object RegistryValue(string name)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(KeyName))
        {
            return key == null ? null : key.GetValue(name);
        }
    }

    /// <summary>Runs act on the first form of that type's name once it is shown, from its message loop.</summary>
    public static void WhenShown(string typeName, Action<Form> act)
    {
        EventHandler handler = null;
        handler = (sender, e) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName);
            if (form != null)
            {
                Application.Idle -= handler;
                act(form);
            }
        };
        handlers.Add(handler);
        Application.Idle += handler;
    }

    /// <summary>Closes the next message box, and gives its caption.</summary>
    public static Func<string> CloseMessageBox()
    {
        string caption = null;
        WhenShown("MessageBoxForm", box =>
        {
            caption = box.Text;
            box.Close();
        });
        return () => caption;
    }

    public static void Click(Form form, string buttonName)
    {
        ((Button)form.Controls[buttonName]).PerformClick();
    }
}
