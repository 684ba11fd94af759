/*
 * Runs a tray-icon tool that switches the current user's Internet Settings proxy in the registry
 * among entries saved in proxylist.xml. The constructor builds the tray menu, sets the Disable
 * check from ProxyEnable, and creates the XML file with an empty ProxySettings root if it is
 * absent. It then loads that file into xmldoc and fills the Select and Remove submenus through
 * RefreshSelectMenu. The window itself is only a form for adding an entry: it hides on load and on
 * close, and Add New Proxy shows it again. Every menu action and form submit ends in SetIEProxy,
 * and list changes are saved to the file and followed by RefreshSelectMenu.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Switch_IE_Proxy.Properties;

namespace Switch_IE_Proxy
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private fields
        private NotifyIcon nicon;
        private System.Windows.Forms.ContextMenu niContextMenu;
        /// <summary>
        /// Kept as fields because RefreshSelectMenu rebuilds their submenus after each add or
        /// remove.
        /// </summary>
        private System.Windows.Forms.MenuItem nitemSelect;
        private System.Windows.Forms.MenuItem nitemRemove;
        /// <summary>
        /// Its check mark shows that the proxy is off, and it is set by every handler that changes
        /// ProxyEnable.
        /// </summary>
        private System.Windows.Forms.MenuItem itemDisable;

        /// <summary>
        /// In-memory ProxySettings root. Each Proxy child holds a Name attribute, then a serverPort
        /// attribute, then the bypass list as text. Changes are saved back to proxylist.xml right
        /// after they are made.
        /// </summary>
        private XElement xmldoc;
        #endregion

        #region Constructor
        public MainWindow()
        {
            InitializeComponent();
            nicon = new NotifyIcon();
            // The icon file is read from the application folder, while proxylist.xml below uses a
            // relative path resolved against the current directory.
            nicon.Icon = new System.Drawing.Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ico244.ico"));
            nicon.Visible = true;
            niContextMenu = new System.Windows.Forms.ContextMenu();

            System.Windows.Forms.MenuItem itemAdd = new System.Windows.Forms.MenuItem();
            itemAdd.Click += new EventHandler(nitemAdd_Click);
            itemAdd.Text = "Add New Proxy";

            System.Windows.Forms.MenuItem itemExit = new System.Windows.Forms.MenuItem();
            itemExit.Click += new EventHandler(nitemExit_Click);
            itemExit.Text = "Exit";

            itemDisable = new System.Windows.Forms.MenuItem();
            itemDisable.Click += new EventHandler(nitemDisable_Click);
            itemDisable.Text = "Disable Proxy";

            
            System.Windows.Forms.MenuItem itemReset = new System.Windows.Forms.MenuItem();
            itemReset.Click += new EventHandler(nitemReset_Click);
            itemReset.Text = "Reset Proxy";

            nitemSelect = new System.Windows.Forms.MenuItem();
            nitemSelect.Text = "Select Proxy";

            nitemRemove = new System.Windows.Forms.MenuItem();
            nitemRemove.Text = "Remove Proxy";
            
            RegistryKey _key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
            // A missing ProxyEnable counts as 0; its current value sets the initial check
            // state of Disable Proxy, which is checked when the proxy is off.
            var enabled = int.Parse(_key.GetValue("ProxyEnable", 0).ToString());
            _key.Close();
            
            if (enabled > 0)
            {
                itemDisable.Checked = false;
            }
            else
            {
                itemDisable.Checked = true;
            }

            niContextMenu.MenuItems.Add(itemAdd);
            niContextMenu.MenuItems.Add(nitemSelect);
            niContextMenu.MenuItems.Add(nitemRemove);
            niContextMenu.MenuItems.Add(itemDisable);
            niContextMenu.MenuItems.Add(itemReset);
            niContextMenu.MenuItems.Add(itemExit);

            nicon.ContextMenu = niContextMenu;

            // Writing an empty ProxySettings root gives XElement.Load a valid document on the
            // first run, so the menus start with no entries.
            if (!System.IO.File.Exists("proxylist.xml"))
            {
                using (XmlWriter writer = System.Xml.XmlWriter.Create("proxylist.xml"))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("ProxySettings");
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            xmldoc = XElement.Load("proxylist.xml");

            RefreshSelectMenu();

            txtName.Focus();
        }
        #endregion

        /// <summary>
        /// Rebuilds both submenus from scratch, with one item per saved Proxy element in file
        /// order. Text is the Name attribute and Tag is serverPort, "@", then the bypass text. For
        /// Name "Work", serverPort "proxy:8080" and bypass "*.corp", the Tag is
        /// "proxy:8080@*.corp". Select Proxy is greyed out when the list is empty.
        /// </summary>
        private void RefreshSelectMenu()
        {
            nitemSelect.MenuItems.Clear();
            nitemRemove.MenuItems.Clear();
            foreach (var item in xmldoc.Elements())
            {
                System.Windows.Forms.MenuItem i = new System.Windows.Forms.MenuItem();
                // FirstAttribute and LastAttribute rely on the order in which btnSubmit writes the
                // attributes: Name first, serverPort last.
                i.Text = item.FirstAttribute.Value;
                i.Tag = item.LastAttribute.Value + "@" + item.Value;
                i.Click += new EventHandler(subItem_Click);

                System.Windows.Forms.MenuItem j = new System.Windows.Forms.MenuItem();
                j.Text = item.FirstAttribute.Value;
                j.Tag = item.LastAttribute.Value + "@" + item.Value;
                j.Click += new EventHandler(remItem_Click);

                nitemSelect.MenuItems.Add(i);
                nitemRemove.MenuItems.Add(j);
            }
            if (nitemSelect.MenuItems.Count > 0)
            {
                nitemSelect.Enabled = true;
            }
            else
            {
                nitemSelect.Enabled = false;
            }
        }

        /// <summary>
        /// Matches entries by display name, so each saved element whose Name equals the clicked
        /// text gets its own confirmation prompt; answering No leaves that element in place.
        /// </summary>
        private void remItem_Click(object sender, EventArgs e)
        {
            foreach (var item in new List<XElement>(xmldoc.Elements()))
            {
                if (item.FirstAttribute.Value == (sender as System.Windows.Forms.MenuItem).Text)
                {
                    MessageBoxResult o = System.Windows.MessageBox.Show("Are you sure you want to remove " + (sender as System.Windows.Forms.MenuItem).Text + "?", "Remove Proxy?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    if (o == MessageBoxResult.Yes)
                    {
                        // The loop runs over a copy of the elements, so it goes on after Remove
                        // and each removal is saved.
                        item.Remove();
                        RefreshSelectMenu();
                        xmldoc.Save("proxylist.xml");
                        nicon.ShowBalloonTip(5, "Proxy Set Up", "Proxy " + (sender as System.Windows.Forms.MenuItem).Text + " was removed.", System.Windows.Forms.ToolTipIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Selecting an entry always enables both the proxy and the bypass, whatever the checkboxes
        /// were when the entry was added.
        /// </summary>
        private void subItem_Click(object sender, EventArgs e)
        {
            string tag = (sender as System.Windows.Forms.MenuItem).Tag.ToString();
            // Splits the Tag built in RefreshSelectMenu back into server:port and bypass list, so
            // "proxy:8080@*.corp" gives "proxy:8080" and "*.corp".
            string[] arrayInfo = tag.Split('@');

            // The saved bypass text in arrayInfo[1] is written as the override, with
            // the local marker added.
            SetIEProxy(arrayInfo[0], arrayInfo[1], true, true, true);

            nicon.ShowBalloonTip(5, "Proxy Set Up", "Proxy " + (sender as System.Windows.Forms.MenuItem).Text + " was applied successfully.", System.Windows.Forms.ToolTipIcon.Info);

            // Only one Select entry carries a check mark, marking the proxy applied last; Disable
            // is cleared because ProxyEnable is now 1.
            foreach(System.Windows.Forms.MenuItem item in nitemSelect.MenuItems)
            {
                item.Checked = false;
            }
            (sender as System.Windows.Forms.MenuItem).Checked = true;
            itemDisable.Checked = false;
        }

        /// <summary>
        /// Reset writes an empty ProxyServer, sets ProxyEnable to 0 and, through the bypass-off
        /// branch, writes an empty ProxyOverride, so the Disable check goes on to show the proxy is
        /// off.
        /// </summary>
        private void nitemReset_Click(object sender, EventArgs e)
        {
            SetIEProxy("", "", false, false, true);
            itemDisable.Checked = true;
            nicon.ShowBalloonTip(5, "Proxy Reset", "Proxy settings cleared.", System.Windows.Forms.ToolTipIcon.Warning);
        }

        private void nitemDisable_Click(object sender, EventArgs e)
        {
            // The check mark is flipped first and then drives the write, so it reflects the new
            // state; it is not re-read from the registry, as every write of ProxyEnable sets it.
            itemDisable.Checked = !itemDisable.Checked;
            if (itemDisable.Checked)
            {
                // Null arguments leave ProxyServer and ProxyOverride untouched, so only
                // ProxyEnable changes, and enabling again brings back the last written server.
                SetIEProxy(null, null, false, null, null);
                nicon.ShowBalloonTip(5, "Proxy Disabled", "Proxy settings disabled.", System.Windows.Forms.ToolTipIcon.Warning);
            }
            else
            {
                SetIEProxy(null, null, true, null, null);
                nicon.ShowBalloonTip(5, "Proxy Enabled", "Proxy settings enabled.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Disposing the icon removes it from the tray. With OnExplicitShutdown set, only the
        /// Shutdown call ends the application, since closing the window is cancelled in OnClosing.
        /// </summary>
        private void nitemExit_Click(object sender, EventArgs e)
        {
            MessageBoxResult o = System.Windows.MessageBox.Show("Are you sure you want to exit?", "Exit Switch IE Proxy?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (o == MessageBoxResult.Yes)
            {
                nicon.Dispose();
                System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                System.Windows.Application.Current.Shutdown();
            }
        }

        private void nitemAdd_Click(object sender, EventArgs e)
        {
            MainWindow1.Show();
        }

        #region Event handlers
        /// <summary>
        /// Applies the form values at once and then saves them as a new entry. Server and port are
        /// joined with a colon, so "proxy" and "8080" become "proxy:8080", the same string stored
        /// in serverPort.
        /// </summary>
        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            string tName = txtName.Text;
            string tServer = txtServer.Text;
            string tPort = txtPort.Text;
            string tByPass = txtByPass.Text;
            bool enableProxy = (bool)chkEnableProxy.IsChecked;
            bool enableBypass = (bool)chkProxyByPass.IsChecked;
            bool setProxy = true;
            SetIEProxy(tServer + ":" + tPort, tByPass, enableProxy, enableBypass, setProxy);
            // Keeps the Disable check in step with the ProxyEnable value just written.
            itemDisable.Checked = !enableProxy;

            // Only the name, server:port and bypass text are stored; the two checkbox states are
            // not kept with the entry.
            xmldoc.Add(new XElement("Proxy", new XAttribute("Name", tName), new XAttribute("serverPort", tServer + ":" + tPort), tByPass));
            xmldoc.Save("proxylist.xml");
            RefreshSelectMenu();

            nicon.ShowBalloonTip(5, "Proxy Set Up", "Proxy " + tName + " was applied successfully.", System.Windows.Forms.ToolTipIcon.Info);

            txtByPass.Clear();
            txtName.Clear();
            txtPort.Clear();
            txtServer.Clear();
            txtName.Focus();
            // Fields are cleared before hiding so the next Add New Proxy opens an empty form.
            this.Hide();
        }
        #endregion

        // Used to commit changes so its updated immediately
        #region Dll Import
        [DllImport("wininet.dll")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Each nullable flag chooses whether a value is written: null leaves that registry value
        /// as it is, true writes the given data and false writes the off value. A true setProxy
        /// with a null serverPort, or a true bypass flag with a null bypass, also writes nothing
        /// for that value.
        /// </summary>
        private static void SetIEProxy(string serverPort, string bypass, bool? isProxyEnabled, bool? isByPassEnabled, bool? setProxy)
        {
            RegistryKey registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);

            if (setProxy != null)
            {
                if (setProxy == true)
                {
                    if (serverPort != null)
                    {
                        registry.SetValue("ProxyServer", serverPort);
                    }
                }
                else
                {
                    registry.SetValue("ProxyServer", "");
                }
            }
            if (isProxyEnabled != null)
            {
                if (isProxyEnabled == true)
                {
                    registry.SetValue("ProxyEnable", 1);
                }
                else
                {
                    registry.SetValue("ProxyEnable", 0);
                }
            }

            if (isByPassEnabled != null)
            {
                if (isByPassEnabled == true)
                {
                    if (bypass != null)
                    {
                        // With "*.corp" the override becomes "*.corp;<local>", adding local
                        // addresses to the bypass list.
                        registry.SetValue("ProxyOverride", bypass + ";<local>");
                    }
                }
                else
                {
                    // With local bypass off the given list is written as it is, so Reset's "" clears
                    // the override.
                    registry.SetValue("ProxyOverride", bypass);
                }
            }
            registry.Close();
            // Autodetected settings may be cached for internet options and the AutoConfig client component. 
            // To refresh these settings, notify the installation process that the registry settings have changed.
            // Reload the autodetected settings and refreshes the AutoConfig component.
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
            // The system notifies the application that the proxy settings have been refreshed.
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
        }
        #endregion

        /// <summary>
        /// The window starts hidden, leaving only the tray icon visible until Add New Proxy is
        /// chosen.
        /// </summary>
        private void MainWindow1_Loaded(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Cancelling the close keeps the window object alive so Add New Proxy can show it again;
        /// the application ends only through Exit.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            e.Cancel = true;
            this.Hide();
        }
    }
}
