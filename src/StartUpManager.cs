using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SubPrint
{
    // SubPrint's start entry and the trust in its root CA, for the current user
    static class StartUpManager
    {
        const string runKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string valueName = "SubPrint";

        public static void AddApplicationToCurrentUserStartup()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey))
            {
                key.SetValue(valueName, "\"" + Application.ExecutablePath + "\"");
            }
        }

        public static void RemoveApplicationFromCurrentUserStartup()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey))
            {
                key.DeleteValue(valueName, false);
            }
        }

        public static void AddRootCA()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(CertificateManager.rootCAFile));
            store.Close();
        }

        public static void RemoveRootCA()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, CertificateManager.rootName, false));
            store.Close();
        }
    }
}
