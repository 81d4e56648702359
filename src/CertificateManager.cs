using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Org.BouncyCastle.X509;

namespace SubPrint
{
    // The SubPrint root CA and the localhost certificate signed by it, kept as files beside the log
    static class CertificateManager
    {
        public const string rootName = "CN=SubPrint Root CA";
        static string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SubPrint\\";
        static string rootKeyFile = folder + "SubPrintRootCA.pfx";
        public static string rootCAFile = folder + "SubPrintRootCA.crt";
        public static string localhostFile = folder + "localhost.pfx";
        static SecureRandom random = new SecureRandom();

        public static Task CheckAndUpdateCertificateAsync()
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                X509Certificate root, localhost;
                AsymmetricKeyParameter rootKey, localhostKey;
                if (!load(rootKeyFile, out root, out rootKey))
                {
                    AsymmetricCipherKeyPair keys = newKeys();
                    rootKey = keys.Private;
                    root = makeCertificate(rootName, keys.Public, rootKey, DateTime.UtcNow.AddYears(20));
                    save(rootKeyFile, root, rootKey);
                    using (StreamWriter writer = new StreamWriter(rootCAFile))
                    {
                        new PemWriter(writer).WriteObject(root);
                    }
                }
                if (!load(localhostFile, out localhost, out localhostKey)
                    || localhost.NotAfter < DateTime.UtcNow.AddDays(30)
                    || !localhost.IsSignatureValid(root.GetPublicKey()))
                {
                    AsymmetricCipherKeyPair keys = newKeys();
                    save(localhostFile, makeCertificate("CN=localhost", keys.Public, rootKey, DateTime.UtcNow.AddYears(1)), keys.Private);
                }
            });
        }

        // The localhost certificate with its private key, as the TLS port serves it
        public static X509Certificate2 localhostCertificate()
        {
            return new X509Certificate2(localhostFile, "");
        }

        static AsymmetricCipherKeyPair newKeys()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            return generator.GenerateKeyPair();
        }

        internal static X509Certificate makeCertificate(string subject, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter issuerKey, DateTime notAfter)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetIssuerDN(new X509Name(rootName));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(subject == rootName));
            if (subject != rootName)
            {
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName[] {
                    new GeneralName(GeneralName.DnsName, "localhost"),
                    new GeneralName(GeneralName.IPAddress, "127.0.0.1"),
                    new GeneralName(GeneralName.IPAddress, "::1") }));
            }
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, random));
        }

        internal static bool load(string file, out X509Certificate certificate, out AsymmetricKeyParameter key)
        {
            certificate = null;
            key = null;
            if (!File.Exists(file))
            {
                return false;
            }
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            using (FileStream stream = File.OpenRead(file))
            {
                store.Load(stream, new char[0]);
            }
            string alias = store.Aliases.First(store.IsKeyEntry);
            certificate = store.GetCertificate(alias).Certificate;
            key = store.GetKey(alias).Key;
            return true;
        }

        internal static void save(string file, X509Certificate certificate, AsymmetricKeyParameter key)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("SubPrint", new AsymmetricKeyEntry(key), new X509CertificateEntry[] { new X509CertificateEntry(certificate) });
            using (FileStream stream = File.Create(file))
            {
                store.Save(stream, new char[0], random);
            }
        }
    }
}
