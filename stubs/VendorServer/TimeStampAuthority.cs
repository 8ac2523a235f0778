// 替代品：厂商时间戳服务器（RFC 3161）的签发部分。启动时生成密钥和自签名证书，
// 用它对每个请求的摘要和当前时间签名。
using System;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace VendorServer
{
    public class TimeStampAuthority
    {
        public X509Certificate Certificate { get; private set; }

        private readonly TimeStampResponseGenerator respGen;
        private long serial = 0;

        public TimeStampAuthority()
        {
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();

            X509Name name = new X509Name("CN=Local TSA");
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.One);
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(keys.Public);
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            Certificate = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));

            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(keys.Private, Certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.0.1");
            tokenGen.SetCertificates(CollectionUtilities.CreateStore(new X509Certificate[] { Certificate }));
            respGen = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);
        }

        // 对 DER 编码的时间戳请求给出 DER 编码的应答
        public byte[] Respond(byte[] request)
        {
            TimeStampRequest req = new TimeStampRequest(request);
            BigInteger sn = BigInteger.ValueOf(Interlocked.Increment(ref serial));
            return respGen.Generate(req, sn, DateTime.UtcNow).GetEncoded();
        }
    }
}
