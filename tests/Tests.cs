using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Xunit;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubPrint.Tests
{
    public class ProgramTests : IDisposable
    {
        internal static string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/SubPrint/";
        static string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        static byte[] label = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "label.pdf"));
        Process process;

        public static Process start(string arguments, string runner = "mono")
        {
            ProcessStartInfo info = new ProcessStartInfo(runner, "SubPrint.exe " + arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return Process.Start(info);
        }

        public static bool answers(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void waitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        // Posts body and returns the status line; over TLS the certificate must name localhost and be signed by the root CA
        static string post(int port, byte[] body, string from = "127.0.0.1", bool tls = false)
        {
            using (TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                client.Connect(IPAddress.Loopback, port);
                Stream stream = client.GetStream();
                if (tls)
                {
                    X509Certificate root;
                    AsymmetricKeyParameter key;
                    CertificateManager.load(folder + "SubPrintRootCA.pfx", out root, out key);
                    SslStream sslStream = new SslStream(stream, false, (sender, certificate, chain, errors) =>
                        new X509Certificate2(certificate).GetNameInfo(X509NameType.DnsName, false) == "localhost"
                        && DotNetUtilities.FromX509Certificate(certificate).IsSignatureValid(root.GetPublicKey()));
                    sslStream.AuthenticateAsClient("localhost");
                    stream = sslStream;
                }
                byte[] head = Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nContent-Length: " + body.Length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                return new StreamReader(stream).ReadLine();
            }
        }

        public ProgramTests()
        {
            process = start("");
            waitFor(() => answers(45192) && answers(45193));
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        [Fact]
        public void StartedProgramKeepsRunningAndAnswers()
        {
            Thread.Sleep(2000);
            Assert.False(process.HasExited);
            Assert.StartsWith("HTTP/1.1 400", post(45192, new byte[0]));
        }

        [Theory]
        [InlineData(45192, false)]
        [InlineData(45193, true)]
        public void PostedPdfIsPrintedOnZebraAsOneTwoPageJob(int port, bool tls)
        {
            DateTime posted = DateTime.Now;
            Assert.StartsWith("HTTP/1.1 200", post(port, label, "127.0.0.1", tls));
            waitFor(() => Directory.Exists(home + "/PDF") && new DirectoryInfo(home + "/PDF").GetFiles("*.pdf").Any(printed => printed.LastWriteTime >= posted
                && Regex.Matches(File.ReadAllText(printed.FullName), "/Type ?/Page\\b").Count == 2));
        }

        [Fact]
        public void NoPdfAndUnlistedAddressesAreRefused()
        {
            Assert.StartsWith("HTTP/1.1 500", post(45192, Encoding.ASCII.GetBytes("no PDF")));
            Assert.StartsWith("HTTP/1.1 403", post(45192, label, "127.0.0.2"));
        }
    }

    public class InstallTests
    {
        static bool rootCATrusted()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, CertificateManager.rootName, false).Count > 0;
        }

        static void run(string arguments, string runner = "mono")
        {
            Assert.True(ProgramTests.start(arguments, runner).WaitForExit(60000));
        }

        [Fact]
        public void InstallerTrustsRootCAAndUninstallerRemovesIt()
        {
            run("-enablestartup");
            Assert.True(rootCATrusted());
            run("-disablestartup");
            Assert.False(rootCATrusted());

            // The uninstaller may also start it with no arguments, from a process named Uninstal
            run("-enablestartup");
            string uninstal = Path.GetTempPath() + "Uninstal";
            File.WriteAllText(uninstal, "#!/bin/sh\nmono \"$@\"\nexit $?\n");
            Process.Start("chmod", "+x " + uninstal).WaitForExit();
            run("", uninstal);
            Assert.False(rootCATrusted());
        }

        [Fact]
        public void CleanupOfOldVersionRemovesStartEntryAndRuns()
        {
            RegistryKey runKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            runKey.SetValue("SubPrint", "old");
            runKey.Close();
            Process process = ProgramTests.start("-cleanupoldversion");
            ProgramTests.waitFor(() => ProgramTests.answers(45192));
            Assert.DoesNotContain("SubPrint", File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                + "/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"));
            Assert.False(process.HasExited);
            process.Kill();
        }
    }

    // The program's parts in this process, joined as the SubPrint form joins them
    public class FormTests : IDisposable
    {
        string folder = ProgramTests.folder;
        SubPrint form;

        public FormTests()
        {
            CertificateManager.CheckAndUpdateCertificateAsync().Wait();
            Properties.Settings.Default.Reset();
            Properties.Settings.Default["updateUrl"] = "http://localhost:45210/updates/";
            // a form's synchronization context left on xunit's thread would hold it up
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        public void Dispose()
        {
            if (form != null)
            {
                form.Dispose();
            }
            PrintListener.stop();
            Properties.Settings.Default.Reset();
        }

        [Fact]
        public void SessionLockClosesPortsAndUnlockOpensThem()
        {
            form = new SubPrint();
            form.SystemEvents_SessionSwitch(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            Assert.False(ProgramTests.answers(45192) || ProgramTests.answers(45193));
            form.SystemEvents_SessionSwitch(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
            Assert.True(ProgramTests.answers(45192) && ProgramTests.answers(45193));
        }

        // Opens Settings from the tray menu, changes every field and presses the button named
        void changeSettings(string button)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.OfType<Settings>().First();
                timer.Stop();
                Func<string, Control> field = name => dialog.Controls.Find(name, true)[0];
                ((CheckBox)field("systemStart")).Checked = true;
                ((NumericUpDown)field("port")).Value = 45200;
                ((NumericUpDown)field("securePort")).Value = 45201;
                field("printerName").Text = "Zebra2";
                ((CheckBox)field("useProxy")).Checked = true;
                field("proxyAddress").Text = "proxy.localhost";
                ((NumericUpDown)field("proxyPort")).Value = 3128;
                field("proxyUsername").Text = "user";
                field("proxyPassword").Text = "secret";
                ((Button)field(button)).PerformClick();
            };
            timer.Start();
            ((ContextMenu)typeof(SubPrint).GetField("trayMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).MenuItems[0].PerformClick();
        }

        [Fact]
        public void SettingsCancelChangesNothingAndOkSavesAndAppliesEveryField()
        {
            form = new SubPrint();
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            Func<RegistryKey> runKey = () => Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            runKey().DeleteValue("SubPrint", false);
            changeSettings("cancel");
            Properties.Settings.Default.Reload();
            Assert.Equal(45192m, Properties.Settings.Default.port);
            Assert.Equal("Zebra", PrintListener.printerName);
            Assert.Same(proxy, WebRequest.DefaultWebProxy);
            Assert.Null(runKey().GetValue("SubPrint"));

            changeSettings("ok");
            Properties.Settings.Default.Reload();
            Assert.Equal(45200m, Properties.Settings.Default.port);
            Assert.Equal("secret", Properties.Settings.Default.proxyPassword);
            Assert.Equal("Zebra2", PrintListener.printerName);
            Assert.True(ProgramTests.answers(45200) && ProgramTests.answers(45201));
            Assert.NotNull(runKey().GetValue("SubPrint"));
            Assert.Equal(new Uri("http://proxy.localhost:3128/"), ((WebProxy)WebRequest.DefaultWebProxy).Address);
            Assert.Equal("user", ((NetworkCredential)((WebProxy)WebRequest.DefaultWebProxy).Credentials).UserName);
        }

        [Fact]
        public void UpdatesThatAreNotNewerAreNotOffered()
        {
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://localhost:45210/");
            server.Start();
            List<string> requested = new List<string>();
            foreach (string version in new string[] { "1.0.0.0", "0.9.9.9", "1.0.0" })
            {
                server.BeginGetContext(result =>
                {
                    HttpListenerContext context = server.EndGetContext(result);
                    requested.Add(context.Request.Url.AbsolutePath);
                    byte[] xml = Encoding.UTF8.GetBytes("<update><client version=\"" + version + "\"><installer filename=\"setup.exe\" filename64=\"setup.exe\"/></client></update>");
                    context.Response.Close(xml, false);
                }, null);
                SubPrint.CheckForUpdates();
                ProgramTests.waitFor(() => requested.Count == 1 && !File.Exists(folder + "latestSubPrint.xml"));
                Assert.Equal("/updates/latestSubPrint.xml", requested[0]);
                Assert.False(File.Exists(folder + "setup.exe"));
                requested.Clear();
            }
            server.Stop();
        }

        [Fact]
        public void LocalhostCertificateIsKeptUntilItExpiresWithin30Days()
        {
            X509Certificate root, localhost, kept;
            AsymmetricKeyParameter rootKey, key;
            CertificateManager.load(CertificateManager.localhostFile, out localhost, out key);
            CertificateManager.CheckAndUpdateCertificateAsync().Wait();
            CertificateManager.load(CertificateManager.localhostFile, out kept, out key);
            Assert.Equal(localhost, kept);

            CertificateManager.load(folder + "SubPrintRootCA.pfx", out root, out rootKey);
            CertificateManager.save(CertificateManager.localhostFile,
                CertificateManager.makeCertificate("CN=localhost", kept.GetPublicKey(), rootKey, DateTime.UtcNow.AddDays(20)), key);
            CertificateManager.CheckAndUpdateCertificateAsync().Wait();
            CertificateManager.load(CertificateManager.localhostFile, out kept, out key);
            Assert.True(kept.NotAfter > DateTime.UtcNow.AddDays(30));
            Assert.True(kept.IsSignatureValid(root.GetPublicKey()));
        }
    }
}
