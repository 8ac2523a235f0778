/*
 * Builds the inputs the security tests run on: a unique temp directory, a one-page PDF, a
 * self-signed RSA certificate saved as PFX and CER, and a loopback port that was free when asked.
 * Each helper works on its own and writes only to the paths it is given or returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Security.Tests
{
    // 测试用的文件夹、PDF、证书与本机端口
    static class TestFiles
    {
        public static string NewDir()
        {
            // A GUID in the name gives each call its own folder, so runs do not share files.
            string dir = Path.Combine(Path.GetTempPath(), "sec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string MakePdf(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            Document doc = new Document();
            // The writer is bound to the document, and closing the document also closes the file
            // stream, so the file is complete once the path is returned.
            PdfWriter.GetInstance(doc, new FileStream(path, FileMode.Create));
            doc.Open();
            doc.Add(new Paragraph("Hello PDF"));
            doc.Close();
            return path;
        }

        // 写出 cn 的自签名证书：PFX（3DES，Mono 可读）与 CER，返回其路径
        public static X509Certificate MakeCert(string dir, string cn, string password, out string pfxPath, out string cerPath)
        {
            // The same 2048-bit key pair signs the certificate and goes into the PFX.
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            // The current tick count as the serial keeps serials distinct between calls.
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            gen.SetIssuerDN(new X509Name("CN=" + cn));
            gen.SetSubjectDN(new X509Name("CN=" + cn));
            // The validity window starts a day back, so the certificate is already valid when it
            // is used.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(keys.Public);
            X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // The key is stored under the cn alias with a chain of just this certificate.
            store.SetKeyEntry(cn, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            pfxPath = Path.Combine(dir, cn + ".pfx");
            using (FileStream fs = File.Create(pfxPath))
            {
                store.Save(fs, password.ToCharArray(), new SecureRandom());
            }
            cerPath = Path.Combine(dir, cn + ".cer");
            // The CER holds only the DER certificate, with no private key.
            File.WriteAllBytes(cerPath, cert.GetEncoded());
            return cert;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is then stopped, leaving
            // that port unbound.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
