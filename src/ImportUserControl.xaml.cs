/*
 * Lets the user pick a target in a tree built from web-service rows, then saves the selected
 * Outlook mails into that target's folder. The constructor reads the saved database, the last root
 * id and the last subfolder from the registry, builds the menu and starts an asynchronous tree
 * load. The completion handler stores the rows in data, InsertData turns them into tvResult nodes
 * filtered by the search box and the job/resource radio buttons, and the last used node is
 * reselected. Selecting a node resolves a UNC folder through the service and fills tvSubfolders.
 * btnImport_Click asks the service for a target file name for each mail, saves the mail to a temp
 * file, uploads it as base64 and records it in the database; the hosting WinForms form is reached
 * through HwndSource and closed when the work is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using OutlookPlugin.LogonForm;
using COMMON;
using OutlookPlugin.wbService;
using OutlookPlugin.AboutForm;
using System.Diagnostics;
using System.Linq.Expressions;
using System.IO;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Media;
using OutlookPlugin.DatabaseSelectForm;
using OutlookPlugin.DatabaseCreateForm;
using Microsoft.Win32;
using System.Threading; 
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using Folder = OutlookPlugin.wbService.Folder;
using Action = System.Action;

namespace OutlookPlugin.ImportForm
{
    /// <summary>
    /// Interaction logic for ImportUserControl.xaml
    /// </summary>
    public partial class ImportUserControl : UserControl
    {

        #region Private Variables
        /// <summary>
        /// Opened writable so the later SetValue calls can store state. OpenSubKey returns null
        /// when the key does not exist, so the key must be present before the control is built.
        /// </summary>
        private RegistryKey currentKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\WorkBook\Outlook", true);
        /// <summary>
        /// source and ctl are shared by several handlers: the HwndSource of a visual and the
        /// WinForms control that hosts this WPF content. They are used to reach the parent form and
        /// close it.
        /// </summary>
        private HwndSource source;
        private System.Windows.Forms.Control ctl;
        private Service wbServices;
        /// <summary>
        /// Rows from the last completed tree load. InsertData, subGroups and
        /// tvResult_SelectedItemChanged all read it; it stays null until the first load succeeds.
        /// </summary>
        private List<wbService.Data> data;
        private string xmlFile = string.Concat(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"\WorkBook\Importer\db.xml");
        private int userId;
        /// <summary>
        /// RootId of the node to reselect after a load. It is read from LastSelectedRootId in the
        /// constructor and written back in btnImport_Click.
        /// </summary>
        private int lastNodeRootId;
        /// <summary>
        /// openFolderIcon is looked up with TryFindResource and may be null; jobIcon and
        /// _allExpanded use FindResource, which throws when the resource is missing.
        /// </summary>
        private Style openFolderIcon;
        private Style jobIcon;
        private Style _allExpanded;
        /// <summary>
        /// UNC folder of the selected job or resource, replaced by a subfolder's full path when one
        /// is selected in tvSubfolders. It is empty when nothing was resolved. btnImport_Click
        /// compares it with the root path to get the relative subfolder.
        /// </summary>
        private string selectedJobUnc = "";
        /// <summary>
        /// The data row behind the selected tvResult node. Import refuses to run while it is null
        /// or has DataType 1.
        /// </summary>
        private wbService.Data selectedObject = null;
        /// <summary>
        /// Full path of the subfolder to preselect. AddFolderToSubTreeView compares each folder's
        /// fullname with it to select and expand that path.
        /// </summary>
        private string lastSelectedSubFolder = "";
        /// <summary>
        /// Placeholder texts shown in the empty search box. InsertData and subGroups treat either
        /// one as an empty search.
        /// </summary>
        private string tbxSearchFieldJob = "<Search by job name or job number>";
        private string tbxSearchFieldResource = "<Search by resource name>";
        List<Database> databases;
        Database selectedDatabase;
        Selection selectedMails;
        Application application;
        private TreeViewItem selectedSubFolder;
        private TreeViewItem selectedTreeViewItem;
        /// <summary>
        /// The first matching node found during a filtered build; it is expanded and selected once
        /// the build is finished.
        /// </summary>
        private TreeViewItem selectedTreeViewItemToSelect;
        #endregion

        /// <summary>
        /// The fields must be set before ReloadData and CreateMenu run: ReloadData hooks and calls
        /// wbServices, and CreateDatabaseMenu compares each entry against selectedDatabase.
        /// </summary>
        public ImportUserControl(Service wbServices, Selection selectedMails, Application application)
        {
            InitializeComponent();
            // HwndSource exists only once the control sits in a window, so the render mode is set
            // in Loaded rather than here.
            this.Loaded += new RoutedEventHandler(ImportUserControl_Loaded);
            this.wbServices = wbServices;
            this.selectedMails = selectedMails;
            this.application = application;

            openFolderIcon = this.TryFindResource("OpenFolderIcon") as Style;
            jobIcon = this.FindResource("JobIcon") as Style;
            _allExpanded = this.FindResource("allExpanded") as Style;

            databases = new Facade().GetDatabaseListe();
            // The database is matched by the name stored under lastKnowConnectionString. If the
            // value is absent, GetValue returns null and ToString throws, so the value must exist.
            selectedDatabase = databases.Find(d => d.Name == currentKey.GetValue("lastKnowConnectionString").ToString());
            ReloadData();
            CreateMenu();

            // Outlook collections are indexed from 1, so selectedMails[1] is the single item when
            // Count is 1. The cast requires that item to be a MailItem.
            if (selectedMails.Count == 1)
            {
                lblSelectedMail.Content = string.Format("E-mail: {0} by {1}", ((MailItem)selectedMails[1]).Subject, ((MailItem)selectedMails[1]).SenderName);
            }
            else
            {
                lblSelectedMail.Content = "E-mail Collection: " + selectedMails.Count;
            }
            // When the value is missing the default 0 is parsed, and the tree only reselects a
            // node whose RootId is 0.
            lastNodeRootId = int.Parse(currentKey.GetValue("LastSelectedRootId", 0).ToString());

            // A missing value makes GetValue return null and ToString throw; the catch then leaves
            // no subfolder to preselect.
            try
            {
                lastSelectedSubFolder = currentKey.GetValue("LastSelectedSubFolder").ToString();
            }
            catch
            {
                lastSelectedSubFolder = "";
            }

            btnClose.Focus();
        }

        void ImportUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Switches the hosting window's composition target to software-only rendering.
            HwndSource hwndSource = HwndSource.FromVisual(this) as HwndSource;
            HwndTarget hwndTarget = hwndSource.CompositionTarget;
            hwndTarget.RenderMode = RenderMode.SoftwareOnly;
        }


        #region Methods

        /// <summary>
        /// Search through the tvi
        /// </summary>
        /// <param name="tvItem">Node to search through</param>
        /// <remarks>The node with last selected RootId</remarks>
        private bool FindLastSelectedNode(TreeViewItem tvItem)
        {
            // Depth-first search for the node whose Tag parses to lastNodeRootId. The match is
            // expanded and selected, and every ancestor is expanded as the recursion unwinds. For
            // example, with root → group → job where the job's Tag equals lastNodeRootId, the job
            // is selected, the group is expanded at the line below, and the root is expanded by
            // the caller.
            foreach (var i in tvItem.Items)
            {
                try
                {
                    // A failed cast or a failed Tag parse lands in the catch, which returns false.
                    // This stops the search of this item and of its remaining siblings.
                    TreeViewItem tvi = (TreeViewItem)i;
                    if (tvi != null)
                    {
                        if (lastNodeRootId == int.Parse(tvi.Tag.ToString()))
                        {
                            tvi.IsExpanded = true;
                            tvi.IsSelected = true;
                            selectedTreeViewItem = tvi;
                            return true;
                        }
                        else
                        {
                            if (FindLastSelectedNode(tvi))
                            {
                                tvi.IsExpanded = true;
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the menu
        /// </summary>
        /// <remarks>Used for reload menu</remarks>
        private void CreateMenu()
        {

            // The menu is cleared first so that rebuilding after a database change does not add
            // duplicates. The items come in this order: Reload data, Database, Log out, About.
            menu1.Items.Clear();
            // Reload data
            var miReload = new MenuItem
            {
                Header = "Reload data",
            };
            miReload.Click += new RoutedEventHandler(miReload_Click);
            menu1.Items.Add(miReload);

            CreateDatabaseMenu();

            var miLogOut = new MenuItem
            {
                Header = "Log out",
            };
            miLogOut.Click += new RoutedEventHandler(miLogOut_Click);
            menu1.Items.Add(miLogOut);

            var miAbout = new MenuItem
            {
                Header = "About"
            };
            miAbout.Click += new RoutedEventHandler(miAbout_Click);
            menu1.Items.Add(miAbout);
        }

        /// <summary>
        /// Adds one entry per known database, all sharing newDB_Click, which finds the database
        /// from the clicked entry's Header. The entry whose name equals selectedDatabase.Name is
        /// checked, and Add and Delete follow after a separator.
        /// </summary>
        private void CreateDatabaseMenu()
        {
            var miDatabase = new MenuItem
            {
                Header = "Database",
            };

            MenuItem miDatabases;

            foreach (Database database in databases)
            {
                miDatabases = new MenuItem
                {
                    Header = database.Name
                };
                miDatabases.Click += new RoutedEventHandler(newDB_Click);
                if (database.Name == selectedDatabase.Name)
                {
                    miDatabases.IsChecked = true;
                }

                miDatabase.Items.Add(miDatabases);
            }

            miDatabase.Items.Add(new Separator());

            var miAddDatabase = new MenuItem
            {
                Header = "Add Database",
            };
            miAddDatabase.Click += new RoutedEventHandler(miAddDatabase_Click);
            miDatabase.Items.Add(miAddDatabase);

            var miDelDatabase = new MenuItem
            {
                Header = "Delete Database"
            };
            miDelDatabase.Click += new RoutedEventHandler(miDelDb_Click);
            miDatabase.Items.Add(miDelDatabase);

            menu1.Items.Add(miDatabase);
        }

        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            // The About box is shown modally.
            AboutBoxWB form = new AboutBoxWB();
            form.ShowDialog();
        }

        /// <summary>
        /// After the modal delete form closes, the list is read again. If no database remains, the
        /// host form is closed; otherwise the menu is rebuilt to drop the removed entry.
        /// </summary>
        private void miDelDb_Click(object sender, RoutedEventArgs e)
        {
            using (DatabaseSelectWinForm selectForm = new DatabaseSelectWinForm(wbServices))
            {
                selectForm.ShowDialog();
            }

            databases = new Facade().GetDatabaseListe();

            if (databases.Count == 0)
            {
                source = HwndSource.FromVisual(sender as MenuItem) as HwndSource;
                ctl = System.Windows.Forms.Control.FromChildHandle(source.Handle);
                ctl.FindForm().Close();
            }

            CreateMenu();
        }

        /// <summary>
        /// Switches the active database. The name goes into the registry, and a fresh service is
        /// pointed at the chosen database. UID and tmpUID are cleared so the logon form must supply
        /// a user, the host form's title is updated, and the menu and tree are rebuilt. Clicking
        /// the database that is already selected does nothing.
        /// </summary>
        private void newDB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Database d = databases.Find(d1 => d1.Name == ((MenuItem)sender).Header.ToString());

                if (d.Name != selectedDatabase.Name)
                {
                    // Write it to the registry
                    this.currentKey.SetValue("lastKnowConnectionString", d.Name);

                    wbServices = new Facade().LoadWebService();

                    this.selectedDatabase = databases.Find(d1 => d1.Name == ((MenuItem)sender).Header.ToString());

                    wbServices = new Facade().LoadWebService();
                    // The service connection is set to the chosen database before the logon form
                    // runs, so logon goes against it.
                    wbServices.SetConnection(this.selectedDatabase, 0);

                    // Using a empty userid that then redirect to logon form
                    currentKey.SetValue("UID", "0");
                    currentKey.SetValue("tmpUID", "0");

                    using (LogonWinForm logonForm = new LogonWinForm(wbServices))
                    {
                        logonForm.ShowDialog();
                    }

                    // UID is read first, and tmpUID is the fallback while UID is still 0. When
                    // both are 0 the logon did not yield a user and the host form is closed.
                    userId = int.Parse(currentKey.GetValue("UID").ToString());

                    if (userId == 0)
                    {
                        userId = int.Parse(currentKey.GetValue("tmpUID").ToString());
                    }

                    if (userId == 0)
                    {
                        source = HwndSource.FromVisual(this) as HwndSource;
                        ctl = System.Windows.Forms.Control.FromChildHandle(source.Handle);
                        ctl.FindForm().Close();
                    }

                    // The WPF content sits in an ElementHost whose parent must be an
                    // ImportWinForm; that form's title is refreshed with the new user id.
                    source = HwndSource.FromVisual(this) as HwndSource;
                    ctl = System.Windows.Forms.Control.FromChildHandle(source.Handle);
                    var eleHost = ctl as System.Windows.Forms.Integration.ElementHost;
                    (eleHost.Parent as ImportWinForm).UpdateTitle(userId);

                    CreateMenu();
                    ReloadData();
                }
            }
            catch (Exception exception)
            {
                // Any failure during the switch, such as a registry, service or logon error, is
                // shown in a message box instead of propagating.
                System.Windows.Forms.MessageBox.Show(exception.Message, "Change database source");
            }
        }

        /// <summary>
        /// After the modal create form closes, the database list and the menu are reloaded so the
        /// new database appears.
        /// </summary>
        private void miAddDatabase_Click(object sender, RoutedEventArgs e)
        {
            using (DatabaseCreateWinForm selectForm = new DatabaseCreateWinForm(wbServices))
            {
                selectForm.ShowDialog();
            }

            databases = new Facade().GetDatabaseListe();
            CreateMenu();
        }

        private void miReload_Click(object sender, RoutedEventArgs e)
        {
            ReloadData();
        }

        /// <summary>
        /// Closes the host form, which is found from the clicked menu item's window.
        /// </summary>
        private void miLogOut_Click(object sender, RoutedEventArgs e)
        {
            // Using a empty userid that then redirect to logon form
            currentKey.SetValue("UID", "0");
            currentKey.SetValue("tmpUID", "0");
            source = HwndSource.FromVisual(sender as MenuItem) as HwndSource;
            ctl = System.Windows.Forms.Control.FromChildHandle(source.Handle);
            ctl.FindForm().Close();
        }

        /// <summary>
        /// Calls web service to get new Data
        /// </summary>
        private void ReloadData()
        {
            // The tree is emptied at once; it is rebuilt only when the asynchronous call
            // completes.
            tvResult.Items.Clear();
            currentKey.SetValue("lastUpdated", Util.GetTimestampFromDateTime(DateTime.Now).ToString());
            // The handler is removed before it is added, so one completion runs InsertData once.
            wbServices.Outlook2010TreeViewDataCompleted -= wbServices_Outlook2010TreeViewDataCompleted;
            wbServices.Outlook2010TreeViewDataCompleted += new Outlook2010TreeViewDataCompletedEventHandler(wbServices_Outlook2010TreeViewDataCompleted);
            // The closed-jobs checkbox decides whether the service includes closed jobs in the
            // rows it returns.
            wbServices.Outlook2010TreeViewDataAsync(cbxClosedJobs.IsChecked.Value);
        }

        /// <summary>
        /// Runs when the asynchronous tree call finishes. It builds the tree and reselects the last
        /// node, and on failure it retries the call.
        /// </summary>
        private void wbServices_Outlook2010TreeViewDataCompleted(object sender, Outlook2010TreeViewDataCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result throws when the asynchronous call failed, and that sends
                // control to the catch and its retry.
                data = e.Result.ToList<Data>();
                InsertData();

                // Expands and selects the node for the last used RootId, now that the tree is built.
                foreach (TreeViewItem tvItem in tvResult.Items)
                {
                    if (FindLastSelectedNode(tvItem))
                    {
                        tvItem.IsExpanded = true;
                    }
                }
            }
            catch
            {
                // countDataRecivedError is kept for the control's lifetime. Each failure
                // increments it and starts a new call; once it has reached 5, a failed load is
                // dropped and the tree stays empty.
                if (countDataRecivedError == 5)
                {
                    return;
                }
                countDataRecivedError++;

                wbServices.Outlook2010TreeViewDataCompleted -= wbServices_Outlook2010TreeViewDataCompleted;
                wbServices.Outlook2010TreeViewDataCompleted += new Outlook2010TreeViewDataCompletedEventHandler(wbServices_Outlook2010TreeViewDataCompleted);
                wbServices.Outlook2010TreeViewDataAsync(cbxClosedJobs.IsChecked.Value);
            }
        }

        /// <summary>
        /// Number of failed tree loads so far, used by the retry check in the completion handler.
        /// </summary>
        int countDataRecivedError;

        /// <summary>
        /// Rebuilds tvResult from data, using the current search text and radio button. With no
        /// rows loaded it does nothing.
        /// </summary>
        private void InsertData()
        {
            if(data == null)
            {
                return;
            }

            try
            {
                // The selection handler is detached so that setting IsSelected during the build
                // does not start subfolder loads for intermediate nodes. It is attached again
                // after the build.
                selectedTreeViewItemToSelect = null;
                tvResult.SelectedItemChanged -= tvResult_SelectedItemChanged;

                string searchText = tbxSearchField.Text;

                if (searchText == tbxSearchFieldJob || searchText == tbxSearchFieldResource)
                {
                    searchText = "";
                }

                searchText = searchText.ToLower();

                // DescrTextByte is decoded as UTF-16 into DescrText, replacing it. Rows without
                // bytes keep the DescrText they arrived with.
                foreach (var item in data)
                {
                    if (item.DescrTextByte != null)
                    {
                        item.DescrText = UnicodeEncoding.Unicode.GetString(item.DescrTextByte, 0, item.DescrTextByte.Length);
                    }
                }

                tvResult.Items.Clear();
                // Top-level groups are the rows with ParentId 0, sorted by text. Each node's Tag
                // holds the RootId, which FindLastSelectedNode and tvResult_SelectedItemChanged
                // parse back.
                foreach (var group in data.Where(r => r.ParentId == 0).OrderBy(x => x.DescrText))
                {
                    TreeViewItem tvItem = new TreeViewItem
                    {
                        Header = group.DescrText,
                        Style = openFolderIcon,
                        Tag = group.RootId
                    };

                    if (lastNodeRootId == group.RootId)
                    {
                        tvItem.IsSelected = true;
                    }

                    // Job search mode shows only jobs (DataType 3) whose ItemId or text contains
                    // the search text. Each job appears under its parent row, and only when that
                    // parent's own parent is this group, so the shown tree is group → job group →
                    // job. For example, "12" matches ItemId 1234.
                    if (rbtnJob.IsChecked.Value && !string.IsNullOrEmpty(searchText))
                    {
                        
                        var jobs = data.Where(r => r.DataType == 3 &&
                            (r.ItemId.ToString().ToLower().Contains(searchText.ToLower()) ||
                            r.DescrText.ToLower().Contains(searchText.ToLower())));
                        if (jobs.Count() > 0)
                        {
                            foreach (var job in jobs.OrderBy(x => x.ItemId))
                            {
                                // Every matching job gets its own job-group node holding just that
                                // job, so two matching jobs in one job group give two job-group
                                // nodes.
                                foreach (var jobGroup in data.Where(r => r.RootId == job.ParentId)
                                    .Where(r => group.RootId == r.ParentId).OrderBy(x => x.DescrText))
                                {
                                    var jobGroupTvi = new TreeViewItem
                                    {
                                        Header = jobGroup.DescrText,
                                        Tag = jobGroup.RootId
                                    };

                                    var jobTvi = new TreeViewItem
                                    {
                                        Header = job.DescrText,
                                        Tag = job.RootId,
                                        Style = jobIcon
                                    };

                                    jobGroupTvi.Items.Add(jobTvi);

                                    jobGroupTvi.Style = openFolderIcon;
                                    tvItem.Items.Add(jobGroupTvi);

                                    tvItem.IsExpanded = true;
                                    jobGroupTvi.IsExpanded = true;

                                    // The first job node built becomes the node selected after the
                                    // build.
                                    if (selectedTreeViewItemToSelect == null)
                                    {
                                        selectedTreeViewItemToSelect = jobTvi;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a job search, the group gets its full subtree from subGroups.
                        // Search text that reaches this branch comes from resource mode, and it
                        // expands the group.
                        foreach (var item in subGroups(group.RootId))
                        {
                            tvItem.Items.Add(item);
                        }

                        if (!string.IsNullOrEmpty(searchText))
                        {
                            tvItem.IsExpanded = true;
                        }
                    }
                    tvResult.Items.Add(tvItem);
                }

                // The handler is attached again before the match is selected, so selecting it
                // loads that node's subfolders.
                tvResult.SelectedItemChanged += tvResult_SelectedItemChanged;
                // When nothing matched, selectedTreeViewItemToSelect is null. The empty catch
                // absorbs the resulting exception and no node is selected here.
                try
                {
                    selectedTreeViewItemToSelect.IsExpanded = true;
                    selectedTreeViewItemToSelect.IsSelected = true;
                }
                catch
                {
                }
                
            }
            catch(Exception ex)
            {
                // Any failure during the build shows the full exception text.
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Builds the nodes for all children of rootId, recursing into each child. Recursion stops
        /// at rows that no other row names as parent.
        /// </summary>
        private IEnumerable<TreeViewItem> subGroups(int rootId)
        {
            string searchText = tbxSearchField.Text;

            if (searchText == tbxSearchFieldJob || searchText == tbxSearchFieldResource)
                searchText = "";

            searchText = searchText.ToLower();

            var list = new List<TreeViewItem>();

            // In resource mode, children with DataType 1 are dropped and the rest must contain the
            // search text; an empty search matches every text. The filter applies at every level,
            // so a child whose own text does not match is dropped with its whole subtree. For
            // "ann", "Anna" is kept but "Projects" is dropped even if "Anna" lies below it. Job
            // mode keeps all children.
            var childData = rbtnResource.IsChecked.Value ?
                (from r in data
                 where r.ParentId == rootId && r.DataType != 1 && r.DescrText.ToLower().Contains(searchText)
                 orderby r.DescrText
                 select r) : (from r in data
                              where r.ParentId == rootId
                              orderby r.DescrText
                              select r);

            foreach (Data item in childData)
            {
                TreeViewItem tvItem = new TreeViewItem
                {
                    Header = item.DescrText,
                    Tag = item.RootId
                };

                // DataType 3 rows get the job icon, and all others get the folder icon.
                if (item.DataType == 3)
                {
                    tvItem.Style = jobIcon;
                }
                else
                {
                    tvItem.Style = openFolderIcon;
                }

                // With search text, every kept node is expanded. Nodes are created before their
                // children, so the first one built, in depth-first order, becomes the selection
                // target.
                if (!string.IsNullOrEmpty(searchText))
                {
                    tvItem.IsExpanded = true;
                    if (selectedTreeViewItemToSelect == null)
                    {
                        selectedTreeViewItemToSelect = tvItem;
                    }
                }

                tvItem.Tag = item.RootId;
                // Child nodes are added under this node, and a search also expands this node
                // whenever it has children.
                foreach (TreeViewItem dataItem in subGroups(item.RootId))
                {
                    tvItem.Items.Add(dataItem);
                    if (!string.IsNullOrEmpty(searchText))
                    {
                        tvItem.Tag = item.RootId;

                        tvItem.IsExpanded = true;
                    }
                }

                list.Add(tvItem);
            }
            return list;
        }

        #endregion

        #region Events

        /// <summary>
        /// Each edit rebuilds the tree, except when the text becomes one of the placeholders.
        /// </summary>
        private void tbxSearchField_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (tbxSearchField.Text != tbxSearchFieldJob && tbxSearchField.Text != tbxSearchFieldResource)
            {
                InsertData();
            }
        }

        /// <summary>
        /// Clearing the placeholder raises TextChanged with an empty text, which rebuilds the tree
        /// without a filter.
        /// </summary>
        private void tbxSearchField_GotFocus(object sender, RoutedEventArgs e)
        {
            if (tbxSearchField.Text == tbxSearchFieldJob || tbxSearchField.Text == tbxSearchFieldResource)
            {
                tbxSearchField.Text = "";
                tbxSearchField.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// An empty box gets the placeholder for the current mode, in gray; TextChanged skips
        /// placeholder text, so no rebuild follows.
        /// </summary>
        private void tbxSearchField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (tbxSearchField.Text == "")
            {
                tbxSearchField.Text = rbtnJob.IsChecked.Value ? tbxSearchFieldJob : tbxSearchFieldResource;
                tbxSearchField.Foreground = System.Windows.Media.Brushes.Gray;
            }
        }

        /// <summary>
        /// Holds the most recently started worker; each tvResult selection with a folder starts a
        /// new one.
        /// </summary>
        private Thread thrLoadSubfolders;
        /// <summary>
        /// The whole body runs through Dispatcher.Invoke, so the service calls and tree building
        /// happen on the UI thread. The worker thread only defers the work until the selection
        /// handler has returned and the Loading node is shown.
        /// </summary>
        private void LoadSubfolders()
        {
            this.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    // selectedJobUnc is read when the dispatched work
                                                    // runs, so it reflects the latest selection at that
                                                    // moment.
                                                    if (!string.IsNullOrEmpty(selectedJobUnc))
                                                    {
                                                        tvSubfolders.UpdateLayout();
                                                        TreeViewItem tvItem = null;
                                                        try
                                                        {
                                                            // The Root node's Tag is the job or resource UNC;
                                                            // btnImport_Click compares it with selectedJobUnc to
                                                            // find the relative subfolder.
                                                            tvItem = new TreeViewItem
                                                            {
                                                                Header = "Root",
                                                                Tag = selectedJobUnc,
                                                                Style = openFolderIcon,
                                                                IsExpanded = false,
                                                            };

                                                            // Recursive function for creating folders
                                                            Folder folder = wbServices.GetSubfolderForFolder(new DirectoryInfo(selectedJobUnc).FullName);
                                                            // The Root node is expanded when any branch below it
                                                            // holds lastSelectedSubFolder.
                                                            foreach (Folder f in folder.subFolder)
                                                            {
                                                                if (AddFolderToSubTreeView(f, tvItem))
                                                                {
                                                                    tvItem.IsExpanded = true;
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            System.Windows.Forms.MessageBox.Show(ex.ToString());
                                                        }
                                                        finally
                                                        {
                                                            // The finally replaces the Loading node even after
                                                            // an error. If the service call threw, the Root node
                                                            // is added without children.
                                                            tvSubfolders.Items.Clear();
                                                            tvSubfolders.Items.Add(tvItem);
                                                            lblUncPath.Content = selectedJobUnc;
                                                            btnAddFolder.Visibility = Visibility.Visible;
                                                        }

                                                        // A non-zero count from the service stands for
                                                        // folders it could not search into, and it is
                                                        // reported to the user.
                                                        if(wbServices.GetSubFolderErrorsCount() != 0)
                                                        {
                                                            System.Windows.Forms.MessageBox.Show("There is a folder in the Hierarchy that is too deep to search in");
                                                        }
                                                    }
                                                }), new object[0]);
        }

        /// <summary>
        /// Also called directly with null arguments from AddNewSubFolder, so it reads
        /// tvResult.SelectedItem instead of the event arguments.
        /// </summary>
        private void tvResult_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            tvSubfolders.Items.Clear();
            selectedJobUnc = "";
            var selectedItem = tvResult.SelectedItem as TreeViewItem;
            try
            {
                // The add-folder controls stay hidden until LoadSubfolders shows the button for a
                // resolved folder.
                btnAddFolder.Visibility = Visibility.Hidden;
                tbxAddFolder.Visibility = Visibility.Hidden;
                btnAddfolderOK.Visibility = Visibility.Hidden;
                lblUncPath.Content = "";

                // The node's Tag is parsed back to a RootId. With no selected node the exception
                // goes to the catch, which clears the path label.
                selectedObject = data.Find(r => r.RootId == int.Parse(selectedItem.Tag.ToString()));

                lblUncPath.Content = "";

                if(selectedObject != null)
                {
                    // DataType 3 resolves a job folder and DataType 2 a resource folder; any other
                    // type leaves selectedJobUnc empty, and no subfolder tree is shown.
                    if (selectedObject.DataType == 3)
                    {
                        selectedJobUnc = wbServices.GetUNCFolderJob(selectedObject.ItemId);
                    }
                    else if (selectedObject.DataType == 2)
                    {
                        selectedJobUnc = wbServices.GetUNCFolderRes(selectedObject.ItemId);
                    }
                }

                if (selectedObject != null && !string.IsNullOrEmpty(selectedJobUnc))
                {
                    TreeViewItem tvItem = new TreeViewItem
                    {
                        Header = "Loading",
                        Tag = "",
                        IsExpanded = false
                    };

                    // A Loading node is shown until LoadSubfolders replaces it with the real tree.
                    tvSubfolders.Items.Add(tvItem);
                    thrLoadSubfolders = new Thread(LoadSubfolders);
                    thrLoadSubfolders.Start(); 
                }
                else
                {
                    lblUncPath.Content = "";
                }

                
            }
            catch
            {
                lblUncPath.Content = string.Empty;
                return;
            }
        }

        /// <summary>
        /// Adds a node for folder under tvi, then adds all of its descendants. It returns true when
        /// this folder or any folder below it equals lastSelectedSubFolder, so callers expand the
        /// path. For example, with last = R\A\B: B is selected and returns true, A is expanded and
        /// returns true, and Root is expanded.
        /// </summary>
        private bool AddFolderToSubTreeView(Folder folder, TreeViewItem tvi)
        {
            TreeViewItem tvItem = new TreeViewItem
                                      {
                                          Header = folder.name,
                                          Tag = folder.fullname,
                                          Style = openFolderIcon,
                                          IsExpanded = false,
                                          IsSelected = lastSelectedSubFolder == folder.fullname
                                      };

            tvi.Items.Add(tvItem);
            // The loop always adds every child, including those after a match.
            bool isExpanded = false;
            
            foreach (Folder f in folder.subFolder)
            {
                if (AddFolderToSubTreeView(f, tvItem))
                {
                    tvItem.IsExpanded = true;
                    isExpanded = true;
                }
            }

            if (isExpanded)
            {
                return true;
            }

            if (lastSelectedSubFolder == folder.fullname)
            {
                return true;
            }

            return false;
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // A Resource or job must be selected; rows of DataType 1 cannot receive mails.
            if (selectedObject == null || selectedObject.DataType == 1)
            {
                System.Windows.Forms.MessageBox.Show("You need to select a Resource or a job");
                return;
            }

            // The host control is taken from the button's window, so the form can be closed after
            // a save.
            source = HwndSource.FromVisual(sender as Button) as HwndSource;
            ctl = System.Windows.Forms.Control.FromChildHandle(source.Handle);

            // These values are stored so the next opening reselects this node and this folder.
            currentKey.SetValue("LastSelectedRootId", selectedObject.RootId.ToString());
            // The selected subfolder, or the job's root folder when none is selected.
            currentKey.SetValue("LastSelectedSubFolder", selectedJobUnc);

            // Target of the optional move after a mail is imported.
            MAPIFolder deletedItems = application.ActiveExplorer().Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            
            // Each mail is handled in its own try block, so a failure on one mail is shown and the
            // loop moves on.
            foreach (MailItem email in selectedMails)
            {
                try
                {
                    // The service picks the save format: 3 saves as MHTML, and 2 or any other
                    // value saves as MSG.
                    int selectedMailsFormat = wbServices.GetMailFormat();
                    string subject = email.Subject;
                    string savedToUnc = "";
                    string realFileName = "";
                    string msgContent = email.Body;
                    string msgHtml = email.HTMLBody;
                    DateTime receivedDate = email.ReceivedTime;
                    string msgTo = "";
                    string senderName = email.SenderName;
                    // A sender address is kept only for SMTP address entries; other sender types
                    // leave msgFrom empty.
                    string msgFrom = email.Sender.AddressEntryUserType == OlAddressEntryUserType.olSmtpAddressEntry ? email.SenderEmailAddress : "";
                    string msgBy = email.ReceivedByName;

                    // Only CC recipients are collected, joined with "; ", and the trailing
                    // separator is removed. For example, a and b give "a; b; ", which becomes "a;
                    // b".
                    foreach (Recipient rp in email.Recipients)
                    {
                        if (rp.Type == (int)OlMailRecipientType.olCC)
                        {
                            msgTo += rp.Address + "; ";
                        }
                    }

                    if (msgTo.EndsWith("; "))
                    {
                        msgTo = msgTo.Remove(msgTo.Length - 2);
                    }

                    // A null subFolder stands for the root folder itself.
                    string subFolder = null;

                    // Sub folder relative to the root folder
                    if (tvSubfolders.Items.Count > 0)
                    {
                        // The first node is the Root, whose Tag is the job or resource UNC. The
                        // relative part is found by dropping the root and its backslash. For root
                        // "R" and selected "R\Mails\In", R.Length + 1 characters are removed,
                        // leaving "Mails\In".
                        string rootUNC = ((TreeViewItem)tvSubfolders.Items[0]).Tag.ToString();
                        if (rootUNC != selectedJobUnc)
                        {
                            subFolder = selectedJobUnc.Remove(0, rootUNC.Length + 1);
                        }
                    }

                    bool fileExistedInDB = false;
                    string savedBy = "";

                    //Get the filename and UNC of email by choise on the serverhost
                    string[] uncAndReal = "".Split('|');
                    // Jobs pass ItemId as the second argument; all other types pass it as the
                    // first. The record calls below use the same split.
                    if (selectedObject.DataType == 3)
                    {
                        uncAndReal = wbServices.Outlook2010GetFileUNC(null, selectedObject.ItemId, subject, selectedMailsFormat, subFolder).Split('|');
                    }
                    else if (selectedObject.DataType != 3)
                    {
                        uncAndReal = wbServices.Outlook2010GetFileUNC(selectedObject.ItemId, null, subject, selectedMailsFormat, subFolder).Split('|');
                    }

                    // The service answer is expected as "unc|fileName|existsFlag|savedBy"; fewer
                    // than four parts throws and the outer catch shows the error.
                    savedToUnc = uncAndReal[0];
                    realFileName = uncAndReal[1];
                    // Any value other than the literal "False" counts as an existing file.
                    fileExistedInDB = uncAndReal[2] != "False";
                    savedBy = uncAndReal[3];

                    if (fileExistedInDB)
                    {
                        string msg = "If you click OK the email will be saved with a different filename and the existing file is not overwritten";
                        string caption = string.Format("An email with the same subject is already saved by {0}.", savedBy ?? "unknown");

                        // Cancel is the default button. Choosing it returns, which ends the import
                        // for this mail and for all the remaining ones.
                        if (System.Windows.Forms.MessageBox.Show(msg, caption, System.Windows.Forms.MessageBoxButtons.OKCancel,
                            System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button2)
                            == System.Windows.Forms.DialogResult.Cancel)
                        {
                            return;
                        }
                    }

                    // Change the subject of the email
                    email.Subject = subject;

                    // The save runs when either the folder or the file name came back non-empty.
                    if (!string.IsNullOrEmpty(savedToUnc) || !string.IsNullOrEmpty(realFileName))
                    {
                        try
                        {
                            wbServices.DirectoryExist(savedToUnc);

                            // Free space for email.Size bytes is checked first, then write access.
                            // Either failure shows a message and returns, which ends the loop.
                            if (wbServices.FreeSpaceOnPath((ulong)email.Size ,savedToUnc))
                            {
                                if (wbServices.WriteAccessOnPath(savedToUnc))
                                {
                                    OlSaveAsType format = OlSaveAsType.olMSG;

                                    if (selectedMailsFormat == 2)
                                    {
                                        format = OlSaveAsType.olMSG;
                                    }
                                    else if (selectedMailsFormat == 3)
                                    {
                                        format = OlSaveAsType.olMHTML;
                                    }

                                    // The mail is first saved under the service's file name in the
                                    // user's Templates folder. It is then read back as base64 and
                                    // the temp file is deleted. SaveMail writes it to folder\file
                                    // on the service side.
                                    string unc = string.Format(@"{0}\{1}", savedToUnc, realFileName);
                                    string outlookTempPath = string.Format(@"{0}\{1}", System.Environment.GetFolderPath(System.Environment.SpecialFolder.Templates), realFileName);
                                    email.SaveAs(outlookTempPath, format);
                                    string base64String = Util.FileToBase64String(outlookTempPath);
                                    File.Delete(outlookTempPath);
                                    
                                    // Save the mail to the UNC
                                    if (wbServices.SaveMail(base64String, unc))
                                    {
                                        // Exactly one of the two record calls runs, chosen by
                                        // whether the row is a job.
                                        if (selectedObject.DataType == 3)
                                        {
                                            wbServices.Outlook2010SaveEmailRecordToDatabase(
                                                null,
                                                selectedObject.ItemId,
                                                msgFrom,
                                                senderName, msgBy, msgTo, receivedDate.ToString(),
                                                receivedDate,
                                                subject,
                                                msgContent,
                                                msgHtml,
                                                email.Attachments.Count,
                                                0, 0,
                                                realFileName,
                                                subFolder,
                                                savedToUnc,
                                                selectedMailsFormat, 0, email.Size);
                                        }
                                        if (selectedObject.DataType != 3)
                                        {
                                            wbServices.Outlook2010SaveEmailRecordToDatabase(
                                                selectedObject.ItemId,
                                                null,
                                                msgFrom,
                                                senderName, msgBy, msgTo, receivedDate.ToString(),
                                                receivedDate,
                                                subject,
                                                msgContent,
                                                msgHtml,
                                                email.Attachments.Count, 
                                                0, 0, 
                                                realFileName,
                                                subFolder,
                                                savedToUnc,
                                                selectedMailsFormat, 0, email.Size);
                                        }
                                    }
                                    else
                                    {
                                        // A failed upload shows a message and returns, which skips
                                        // the record, the move and the remaining mails.
                                        System.Windows.Forms.MessageBox.Show("Could't save the mail");
                                        return;
                                    }

                                    // Mails are moved to Deleted Items only after they were saved
                                    // and recorded.
                                    if (cbxDeleteAfterImport.IsChecked.Value)
                                    {
                                        email.Move(deletedItems);
                                    }

                                    // The host form is closed inside the loop, right after this
                                    // mail is stored.
                                    ctl.FindForm().Close();
                                }
                                else
                                {
                                    System.Windows.Forms.MessageBox.Show(string.Format("You dont have write permission on '{0}'", savedToUnc));
                                    return;
                                }
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show(string.Format("There is not enough space on '{0}'", savedToUnc));
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from the directory, space, access, save or record calls are
                            // shown, and the next mail is tried.
                            System.Windows.Forms.MessageBox.Show(ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }


        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the host form, which is found from the button's window.
            source = HwndSource.FromVisual(sender as Button) as HwndSource;
            ctl = System.Windows.Forms.Control.FromChildHandle(source.Handle);
            ctl.FindForm().Close();
        }

        private void cbxClosedJobs_Click(object sender, RoutedEventArgs e)
        {
            // The service query depends on this checkbox, so the tree is fetched again.
            ReloadData();
        }

        private void imgDeleteAfterImported_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The image is the icon beside the delete-after-import box.
            cbxDeleteAfterImport.IsChecked = !cbxDeleteAfterImport.IsChecked;
        }

        /// <summary>
        /// The selected subfolder's Tag, its full path, becomes selectedJobUnc and is shown in the
        /// label. Selecting the Loading node sets it to empty, and a cleared selection throws into
        /// the empty catch, which keeps the previous value.
        /// </summary>
        private void tvSubfolders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                selectedSubFolder = (tvSubfolders.SelectedItem as TreeViewItem);
                selectedJobUnc = selectedSubFolder.Tag.ToString();
                lblUncPath.Content = selectedSubFolder.Tag;
            }
            catch
            {
            }
        }

        private void imgAddFolder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Shows the name box and its OK button, then focuses the box for typing.
            tbxAddFolder.Visibility = Visibility.Visible;
            btnAddfolderOK.Visibility = Visibility.Visible;
            tbxAddFolder.Focus();
        }

        private void tbxAddFolder_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Pressing Enter in the name box works like the OK button.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                AddNewSubFolder();
            }
        }

        /// <summary>
        /// Creates the new folder under the path shown in lblUncPath, which is the Root or the
        /// selected subfolder. lastSelectedSubFolder is then set and the subfolder tree is reloaded
        /// through tvResult_SelectedItemChanged, so the new folder comes back selected with its
        /// path expanded.
        /// </summary>
        private void AddNewSubFolder()
        {
            string newFolder = string.Format("{0}\\{1}", lblUncPath.Content, tbxAddFolder.Text);

            try
            {

                // The name is checked with Util.IsValid; when it fails, nothing is created and the
                // list of disallowed characters is shown.
                if (Util.IsValid(tbxAddFolder.Text))
                {
                    wbServices.CreateFolder(newFolder);
                    lastSelectedSubFolder = newFolder;

                    tbxAddFolder.Visibility = Visibility.Hidden;
                    btnAddfolderOK.Visibility = Visibility.Hidden;
                    tbxAddFolder.Text = "";

                    tvResult_SelectedItemChanged(null, null);
                }
                else
                {
                    string illegalChars =
                        "'@', '/', '<', '>', '\\', ':', '*', '?'";
                    System.Windows.Forms.MessageBox.Show(string.Format("Foldername must not contain {0}{1}", Environment.NewLine, illegalChars));
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        private void lblUncPath_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Opens the selected folder in the shell. When the root of the path exists but the
                // folder does not, the service creates the folder first; any failure is reported
                // as missing access.
                DirectoryInfo di = new DirectoryInfo(selectedJobUnc);

                if (di.Root.Exists)
                {
                    if (!Directory.Exists(di.FullName))
                    {
                        wbServices.CreateFolder(di.FullName);
                    }

                    Process.Start(di.FullName);
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Sorry, but you haven't access to this folder");
            }
        }

        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the image handler, which ignores its arguments, so passing nulls is enough.
            imgAddFolder_MouseLeftButtonUp(null, null);
        }

        private void btnAddfolderOK_Click(object sender, RoutedEventArgs e)
        {
            AddNewSubFolder();
        }

        #endregion

        /// <summary>
        /// When the resource placeholder is showing, it is swapped for the job placeholder, and
        /// TextChanged skips the rebuild for placeholder text. Otherwise the tree is rebuilt under
        /// job mode with the current search.
        /// </summary>
        private void rbtnJob_Checked(object sender, RoutedEventArgs e)
        {
            if (tbxSearchField.Text == tbxSearchFieldResource)
            {
                tbxSearchField.Text = tbxSearchFieldJob;
            }
            else
            {
                InsertData();
            }
        }

        /// <summary>
        /// Mirrors rbtnJob_Checked: the job placeholder becomes the resource one, or else the tree
        /// is rebuilt in resource mode.
        /// </summary>
        private void rbtnResource_Checked(object sender, RoutedEventArgs e)
        {
            if (tbxSearchField.Text == tbxSearchFieldJob)
            {
                tbxSearchField.Text = tbxSearchFieldResource;
            }
            else
            {
                InsertData();
            }
        }
    }
}
