/*
 * Runs a hidden Windows Forms tray application that switches a local print listener on and off.
 * Main migrates user settings once per version and refreshes a certificate. It then handles
 * installer command-line switches that add or remove a root certificate and exit; otherwise it
 * starts the form. The constructor builds the tray menu, gives the static PrintListener its
 * loopback whitelist, ports and printer name, starts listening, applies proxy settings, starts an
 * update check that may download and run a newer installer, and follows session lock and unlock.
 * The static log path, file name and call counter are shared by the constructor's trace listener
 * and WriteLog.
 */
using System;
using System.Linq;
using System.Diagnostics;

using System.Windows.Forms;
using System.Reflection;

using System.Xml;
using System.Net;
using System.IO;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Configuration;
using PdfiumViewer;
using System.Drawing.Printing;

namespace SubPrint
{
    class SubPrint : Form
    {

        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        /// <summary>
        /// At most one of these two items is visible: startListening shows disable, and
        /// stopListening shows enable.
        /// </summary>
        private MenuItem disable;
        private MenuItem enable;

        /// <summary>
        /// Roaming AppData folder for the log; CheckForUpdates downloads its manifest and installer
        /// into the same folder.
        /// </summary>
        static string logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SubPrint\\";
        static string logName = logPath + "SubPrintErrors.log";
        /// <summary>
        /// Counts WriteLog calls since the last size check; the constructor resets it to zero.
        /// </summary>
        static int logCount;

        /// <summary>
        /// Held in a static field so Dispose can unsubscribe the same delegate from the static
        /// SystemEvents.SessionSwitch event.
        /// </summary>
        static SessionSwitchEventHandler sessionSwitchHandler;

        // Main entry point
        [STAThread]
        static void Main(string[] args)
        {
            // The flag defaults to True, so a new version's empty settings store triggers Upgrade,
            // which copies the previous version's user settings; clearing and saving the flag
            // makes this run once per version.
            if (Properties.Settings.Default.firstTimeOnVersion)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.firstTimeOnVersion = false;
                Properties.Settings.Default.Save();
            }

            // Check and update certificate before any HTTPS operations
            Task.Run(async () => await CertificateManager.CheckAndUpdateCertificateAsync()).Wait();

            // No return here, so after removing the startup entry the application goes on to start
            // normally.
            if (args.Length == 1 && args[0].Equals("-cleanupoldversion"))
            {
                StartUpManager.RemoveApplicationFromCurrentUserStartup();
            }

            // Installer step: reloads userSettings from disk, makes sure the log folder and file
            // exist, adds the root certificate, then returns before any window is created.
            if (args.Length == 1 && args[0].Equals("-enablestartup"))
            {
                ConfigurationManager.RefreshSection("userSettings");
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                if (!File.Exists(logName))
                {
                    File.Create(logName).Dispose();
                }
                StartUpManager.AddRootCA();
                Application.Exit();
                return;
            }

            // && binds tighter than ||, so this runs for -disablestartup, or with no arguments
            // when the parent process is named "Uninstal".
            if (args.Length == 1 && args[0].Equals("-disablestartup")
             || args.Length == 0 && ParentProcess.ProcessName.Equals("Uninstal"))
            {
                StartUpManager.RemoveRootCA();
                Application.Exit();
                return;
            }

            // Create application
            Application.EnableVisualStyles();
            // Must come before any window is created, which is why it precedes Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SubPrint());
        }

        /// <summary>
        /// async void, started from the constructor without awaiting; awaits resume on the UI
        /// thread, so the MessageBox below opens there. Exceptions anywhere inside reach the outer
        /// catch and are ignored.
        /// </summary>
        public static async void CheckForUpdates()
        {
            // Decides at the end whether the application exits so the launched installer can
            // replace it.
            bool installStarted = false;
            try
            {
                // Certificate is already validated at startup, but validate again for update check
                await CertificateManager.CheckAndUpdateCertificateAsync();

                //read in xml file downloaded from website, that website will have new EXE and new XML file
                string webServiceUpdateUrl = Properties.Settings.Default.updateUrl;
                // Manifest URL is the configured base plus a fixed file name; the same base is
                // later prefixed to the installer file name.
                string updateUrl = webServiceUpdateUrl + "latestSubPrint.xml";
                string updateFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SubPrint\\";
                Directory.CreateDirectory(updateFolder);
                string updateFile = "latestSubPrint.xml";
                string localPath = Path.Combine(updateFolder, updateFile);
                string localNewExeFilePath = updateFolder;

                // Old manifests and installers are deleted first so a stale file is never read or
                // run in place of a fresh download.
                DirectoryInfo di = new DirectoryInfo(updateFolder);

                // Remove all xml files in private that are currently in there.
                foreach (FileInfo file in di.GetFiles("*.xml").Where(p => p.Extension == ".xml").ToArray())
                {
                    try
                    {
                        // Clears read-only so the delete can succeed; a file that still can't be
                        // deleted is skipped and the loop goes on.
                        file.Attributes = FileAttributes.Normal;
                        File.Delete(file.FullName);
                    }
                    catch
                    {
                    }
                }
                
                // Remove all exe files in private that are currently in there.
                foreach (FileInfo file in di.GetFiles("*.exe").Where(p => p.Extension == ".exe").ToArray())
                {
                    try
                    {
                        file.Attributes = FileAttributes.Normal;
                        File.Delete(file.FullName);
                    }
                    catch
                    {
                    }
                }

                using (WebClient webClient = new WebClient())
                {
                    Uri url = new Uri(updateUrl);
                    // Overwrites any file at localPath with the downloaded manifest.
                    await webClient.DownloadFileTaskAsync(url, localPath);
                }

                string latestVersion = "";
                string newEXEPath = "";
                string new64EXEPath = "";
                string xmlString = System.IO.File.ReadAllText(localPath);
                XmlDocument doc = new XmlDocument();
                // An empty manifest skips all parsing, so no update is offered.
                if (xmlString != null && xmlString != "")
                {
                    doc.LoadXml(xmlString);

                    // Every <client> and every <installer> element is read, and later ones
                    // overwrite earlier values, so the last version attribute and the last
                    // installer's filename and filename64 are the ones used.
                    XmlNodeList versionNodes = doc.GetElementsByTagName("client");

                    if (versionNodes != null)
                    {
                        for (int i = 0; i < versionNodes.Count; i++)
                        {
                            try
                            {
                                latestVersion = versionNodes[i].Attributes["version"].Value;
                                XmlNodeList versionInstallers = doc.GetElementsByTagName("installer");

                                if (versionInstallers != null)
                                {
                                    for (int j = 0; j < versionInstallers.Count; j++)
                                    {
                                        try
                                        {
                                            newEXEPath = versionInstallers[j].Attributes["filename"].Value;
                                            // If filename64 is missing, the exception is caught
                                            // after filename is already set, so the previous
                                            // filename64 value stays.
                                            new64EXEPath = versionInstallers[j].Attributes["filename64"].Value;
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }

                    // IntPtr.Size is 8 in a 64-bit process, which then uses filename64; if that is
                    // empty, the check below offers no update.
                    if (IntPtr.Size == 8)
                    {
                        newEXEPath = new64EXEPath;
                    }

                    if (latestVersion != null && latestVersion != "" && newEXEPath != null && newEXEPath != "")
                    {
                        string[] newVersion = latestVersion.Split('.');
                        if (newVersion != null && newVersion.Length == 4)
                        {
                            System.Version myVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                            bool mustUpgrade = false;

                            if (Int32.Parse(newVersion[0]) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major)
                            {
                                mustUpgrade = true;
                            }
                            else if (Int32.Parse(newVersion[0]) < System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major)
                            {
                                mustUpgrade = false;
                            }
                            else if (Int32.Parse(newVersion[1]) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor)
                            {
                                mustUpgrade = true;
                            }
                            else if (Int32.Parse(newVersion[1]) < System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor)
                            {
                                mustUpgrade = false;
                            }
                            else if (Int32.Parse(newVersion[2]) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build)
                            {
                                mustUpgrade = true;
                            }
                            else if (Int32.Parse(newVersion[2]) < System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build)
                            {
                                mustUpgrade = false;
                            }
                            else if (Int32.Parse(newVersion[3]) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision)
                            {
                                mustUpgrade = true;
                            }
                            else if (Int32.Parse(newVersion[3]) < System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision)
                            {
                                mustUpgrade = false;
                            }

                            if (mustUpgrade)
                            {
                                if (MessageBox.Show("A new version of SubPrint is available (" + latestVersion + "). " +
                "Your current version is (" + myVersion + "). Would you like to download and update now? (Note: Starting the " +
                "installation will close SubPrint until complete.)", "Update Available", System.Windows.Forms.MessageBoxButtons.YesNo) == DialogResult.Yes)
                                {
                                    // GetFullPath resolves any ".." segments in the manifest's
                                    // file name, so the check below sees the real target.
                                    localNewExeFilePath = Path.GetFullPath(Path.Combine(localNewExeFilePath, newEXEPath));
                                    // Only a target that resolves inside the update folder is
                                    // downloaded and run.
                                    if (IsInsideFolder(localNewExeFilePath, updateFolder))
                                    {
                                        // The download URL appends the file name exactly as the
                                        // manifest gives it.
                                        Uri url2 = new Uri(webServiceUpdateUrl + newEXEPath);

                                        using (WebClient webClient2 = new WebClient())
                                        {
                                            await webClient2.DownloadFileTaskAsync(url2, localNewExeFilePath);
                                        }

                                        ProcessStartInfo info = new ProcessStartInfo();
                                        info.FileName = localNewExeFilePath;

                                        try
                                        {
                                            // Set before Start and reset if Start throws, so it is
                                            // true only when the process launched. Disposing the
                                            // Process object releases its handle; the installer
                                            // keeps running.
                                            installStarted = true;
                                            using (Process.Start(info))
                                            {
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            installStarted = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Remove all xml files in private that are currently in there.
                foreach (FileInfo file in di.GetFiles("*.xml").Where(p => p.Extension == ".xml").ToArray())
                {
                    // The manifest is deleted after processing; the downloaded installer is left
                    // in place while it runs.
                    try
                    {
                        file.Attributes = FileAttributes.Normal;
                        File.Delete(file.FullName);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
            }
            // Exits so the running executable closes while the installer runs, as the prompt told
            // the user.
            if (installStarted)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Expects fullPath to be already resolved. A trailing separator is appended so that a
        /// folder such as ...\SubPrint does not match ...\SubPrintOther\x.exe. The comparison
        /// ignores case.
        /// </summary>
        private static bool IsInsideFolder(string fullPath, string folder)
        {
            string baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        // Constructor
        public SubPrint()
        {

            this.disable = new MenuItem("&Disable SubPrint", new EventHandler(stopListening));
            this.enable = new MenuItem("&Enable SubPrint", new EventHandler(startListening));
            // Starts hidden; the startListening call below sets both items again anyway.
            this.enable.Visible = false;

            logCount = 0;

            // Appends trace output to the log file; AutoFlush writes each line out immediately.
            Trace.Listeners.Add(new TextWriterTraceListener(logName));
            Trace.AutoFlush = true;

            // Create menu
            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("&Settings", new EventHandler(showSettings));
            trayMenu.MenuItems.Add(disable);
            trayMenu.MenuItems.Add(enable);
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add("&Close SubPrint", new EventHandler(close));

            // Create tray icon
            trayIcon = new NotifyIcon();
            trayIcon.Text = "SubPrint";
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;

            // Registers the IPv4 and IPv6 loopback addresses with PrintListener's whitelist.
            PrintListener.addWhiteList("127.0.0.1");
            PrintListener.addWhiteList("::1");
            // Ports are stored as decimal settings and converted to int here.
            PrintListener.setListeningPorts(Convert.ToInt32(Properties.Settings.Default.port), Convert.ToInt32(Properties.Settings.Default.securePort));
            PrintListener.printerName = Properties.Settings.Default.printerName;

            // Passes null sender and args, since the handler reads neither.
            startListening(null, null);

            // Check for updates
            Settings.applyProxy();
            // Not awaited; the constructor continues while the check runs.
            CheckForUpdates();

            sessionSwitchHandler = new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            SystemEvents.SessionSwitch += sessionSwitchHandler;
        }

        /// <summary>
        /// Keeps the form hidden and off the taskbar, so only the tray icon is visible.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Visible = false;
            ShowInTaskbar = false;
            base.OnLoad(e);
        }

        public void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Locking stops the listener and unlocking restarts it; other switch reasons are
            // ignored.
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                stopListening(sender, e);
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                startListening(sender, e);
            }
        }

        /// <summary>
        /// Starts the listener, then swaps the menu items and shows the active icon; stopListening
        /// does the reverse.
        /// </summary>
        private void startListening(Object sender, EventArgs e)
        {
            PrintListener.listen();
            disable.Visible = true;
            enable.Visible = false;
            trayIcon.Icon = global::SubPrint.Properties.Resources.subprint;
        }

        private void stopListening(Object sender, EventArgs e)
        {
            PrintListener.stop();
            disable.Visible = false;
            enable.Visible = true;
            trayIcon.Icon = global::SubPrint.Properties.Resources.subprint_disabled;
        }

        private void showSettings(Object sender, EventArgs e)
        {
            // Shown as a modal dialog, so it blocks until the user closes it.
            Settings s = new Settings();
            s.ShowDialog();
        }

        private void close(Object sender, EventArgs e)
        {
            // Kill exit
            Application.Exit();
        }

        protected override void Dispose(bool isDisposing)
        {
            // Unsubscribes on every call, including finalization, because the static event would
            // otherwise keep referencing this form.
            SystemEvents.SessionSwitch -= sessionSwitchHandler;

            // Disposing the NotifyIcon removes it from the notification area.
            if (isDisposing)
            {
                // Release the icon resource.
                trayIcon.Dispose();
            }             
            base.Dispose(isDisposing);
        }

        /// <summary>
        /// After every 1000 writes, the next call checks the file size. Example: call 1001 makes
        /// logCount 1001 &gt; 1000, so it resets to 0. If the file is over 5,000,000 bytes, all
        /// trace listeners are closed and cleared, the file is truncated to zero and a new listener
        /// is attached.
        /// </summary>
        public static void WriteLog(string s)
        {
            logCount++;
            if (logCount > 1000)
            {
                logCount = 0;
                FileInfo logFile = new FileInfo(logName);

                if (logFile.Length > 5000000)
                {
                    Trace.Close();
                    Trace.Listeners.Clear();
                    FileStream fw = new FileStream(logName, FileMode.Truncate);
                    fw.Close();

                    Trace.Listeners.Add(new TextWriterTraceListener(logName));
                }
            }
            // The timestamp uses DateTime.Now's default string form for the current culture.
            Trace.WriteLine("[" + DateTime.Now + "] " + s);
        }
    }
}
