/*
 * Signs, encrypts, decrypts and time-stamps PDF files with iTextSharp and BouncyCastle. Those four
 * operations return true or false and leave the reason in stateMsg. Each one runs through Execute,
 * which opens the source, creates the output and hands a PdfStamper to a delegate. Signing and
 * time-stamping append a revision and end in CloseSignature, which reserves room for /Contents,
 * hashes the rest with SHA-256 and fills in what a callback makes from that hash. stateMsg is set
 * before each risky step, so a throw keeps the message of the step that failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.util;
using iTextSharp.text;
using iTextSharp.text.exceptions;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace NSPdfSignCom
{
    /// <summary>
    /// PDF 签名、加密、解密、附加时间戳。每个方法成功返回 true，失败返回 false，原因由 GetStateMsg 给出。
    /// </summary>
    public class PdfSignCom
    {
        // 时间戳服务器地址
        public static string TsaUrl = "http://tsa.pdftool.example/tsa";

        /// <summary>
        /// Bytes reserved for the encoded signature or token; /Contents is written as hex inside
        /// angle brackets, so CloseSignature reserves 8192 * 2 + 2 = 16386 characters.
        /// </summary>
        private const int SigContentsSize = 8192;        // 签名内容预留字节数
        private const string StrErrPfxPswd = "证书密码错误";
        // 加密后证书持有者的权限
        private const int EncryPermissions = PdfWriter.AllowPrinting | PdfWriter.AllowCopy | PdfWriter.AllowModifyContents
            | PdfWriter.AllowModifyAnnotations | PdfWriter.AllowFillIn | PdfWriter.AllowScreenReaders | PdfWriter.AllowAssembly;

        /// <summary>
        /// Empty after a successful call, otherwise the message of the failing step; each call
        /// overwrites it.
        /// </summary>
        private string stateMsg = "";
        /// <summary>
        /// Keyed by the source path exactly as passed; a path spelled differently at signing falls
        /// back to empty reason, location and contact.
        /// </summary>
        private readonly Dictionary<string, string[]> sigPlusInfo = new Dictionary<string, string[]>();

        public string GetStateMsg()
        {
            return stateMsg;
        }

        // 记录 srcFile 签名时使用的原因、地点、联系方式
        public void PdfSetSigPlusInfo(string srcFile, string reason, string location, string contact)
        {
            sigPlusInfo[srcFile] = new string[] { reason, location, contact };
        }

        public bool PdfSignFileUseItext(string srcFile, string dstFile, X509Certificate2 cert, int pageNum,
            int llx, int lly, int urx, int ury, string picPath, string logoPath, bool visible)
        {
            string[] info;
            if (!sigPlusInfo.TryGetValue(srcFile, out info))
            {
                info = new string[] { "", "", "" };
            }
            return Execute(srcFile, dstFile, true, delegate (PdfStamper stamper)
            {
                BcX509Certificate[] chain = { new X509CertificateParser().ReadCertificate(cert.RawData) };
                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                sap.SetCrypto(null, chain, null, PdfSignatureAppearance.SelfSigned);
                sap.Reason = info[0];
                sap.Location = info[1];
                sap.Contact = info[2];
                if (visible)
                {
                    // Corners are lower-left and upper-right in PDF user space; iTextSharp numbers
                    // pages from 1.
                    sap.SetVisibleSignature(new Rectangle(llx, lly, urx, ury), pageNum, null);
                    // 只显示图片与说明；说明用宋体（不嵌入），以显示中文
                    sap.Acro6Layers = true;
                    sap.Layer2Font = new Font(BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", BaseFont.NOT_EMBEDDED));
                    if (!string.IsNullOrEmpty(picPath))
                    {
                        sap.SignatureGraphic = Image.GetInstance(File.ReadAllBytes(picPath));
                        sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    }
                    if (!string.IsNullOrEmpty(logoPath))
                    {
                        sap.Image = Image.GetInstance(File.ReadAllBytes(logoPath));
                    }
                }
                // The signature dictionary copies reason, location, contact and signing time from
                // the appearance and names the signer by the certificate's simple name.
                PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
                dic.Reason = sap.Reason;
                dic.Location = sap.Location;
                dic.Contact = sap.Contact;
                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = cert.GetNameInfo(X509NameType.SimpleName, false);
                // Given the SHA-256 of the signed byte ranges, this builds the authenticated
                // attributes over it, signs them with the certificate's RSA key and returns the
                // encoded detached CMS.
                CloseSignature(sap, dic, delegate (byte[] hash)
                {
                    PdfPkcs7 sgn = new PdfPkcs7(null, chain, null, "SHA256", false);
                    byte[] attrs = sgn.GetAuthenticatedAttributeBytes(hash, null, null, CryptoStandard.Cms);
                    // 由证书自身的私钥对象签名，私钥不必可导出
                    RSA rsa = cert.GetRSAPrivateKey();
                    sgn.SetExternalDigest(rsa.SignData(attrs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), null, "RSA");
                    return sgn.GetEncodedPkcs7(hash, null, null, null, CryptoStandard.Cms);
                });
            });
        }

        // 用 cerPath 中的证书加密：encryMode 2 为 AES-128，3 为 AES-256
        public bool EncryptPdf(string srcFile, string dstFile, string cerPath, int encryMode)
        {
            return Execute(srcFile, dstFile, false, delegate (PdfStamper stamper)
            {
                BcX509Certificate cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(cerPath));
                // One recipient, the certificate from cerPath, with the permissions above;
                // encryMode goes to iTextSharp unchanged.
                stamper.SetEncryption(new BcX509Certificate[] { cert }, new int[] { EncryPermissions }, encryMode);
            });
        }

        public bool DecryptPdf(string srcFile, string dstFile, string pfxPath, string pfxPswd)
        {
            // The message is staged: unknown while the pfx is opened, then the password text
            // during Load. Any Load failure, a damaged file included, therefore reads as a wrong
            // password, because SetErrMsg keeps a message that is not the unknown one.
            stateMsg = State.STR_ERR_UNKNOWN;
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            try
            {
                using (Stream fs = File.OpenRead(pfxPath))
                {
                    stateMsg = StrErrPfxPswd;
                    store.Load(fs, pfxPswd.ToCharArray());
                }
            }
            catch (Exception ex)
            {
                SetErrMsg(ex);
                return false;
            }
            BcX509Certificate cert = null;
            AsymmetricKeyParameter key = null;
            // Takes the first alias holding a private key; if none does, Execute opens the file
            // without a key, so a certificate-encrypted file fails as encrypted.
            foreach (string alias in store.Aliases)
            {
                if (store.IsKeyEntry(alias))
                {
                    cert = store.GetCertificate(alias).Certificate;
                    key = store.GetKey(alias).Key;
                    break;
                }
            }
            // 解密后写出时不再加密
            return Execute(srcFile, dstFile, false, delegate (PdfStamper stamper) { }, cert, key);
        }

        // 附加文档时间戳（RFC 3161）
        public bool PdfAppendTsa(string srcFile, string dstFile)
        {
            return Execute(srcFile, dstFile, true, delegate (PdfStamper stamper)
            {
                // A DocTimeStamp dictionary with the ETSI.RFC3161 sub-filter, whose /Contents is
                // the TSA token itself rather than a signature made with a local key.
                PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, new PdfName("ETSI.RFC3161"));
                dic.Put(PdfName.TYPE, new PdfName("DocTimeStamp"));
                CloseSignature(stamper.SignatureAppearance, dic, GetTimeStampToken);
            });
        }

        /// <summary>
        /// 打开 srcFile，建立写入 dstFile 的 PdfStamper（sign 为 true 时以增量方式签名），交给 work 处理后关闭。
        /// 失败时按所在步骤设置 stateMsg。
        /// </summary>
        private bool Execute(string srcFile, string dstFile, bool sign, Action<PdfStamper> work,
            BcX509Certificate cert = null, ICipherParameters key = null)
        {
            stateMsg = State.STR_ERR_UNKNOWN;
            PdfReader reader = null;
            try
            {
                // With cert and key the reader can open a file encrypted for that certificate.
                reader = cert == null ? new PdfReader(srcFile) : new PdfReader(srcFile, cert, key);
                // Set before creating dstFile, so any failure there, such as the file being held
                // open elsewhere, keeps this message.
                stateMsg = State.STR_ERR_OUTPUTOPENED;
                using (Stream os = new FileStream(dstFile, FileMode.Create))
                {
                    stateMsg = State.STR_ERR_UNKNOWN;
                    // Append mode (last argument true) keeps earlier revisions and signatures
                    // intact; '\0' keeps the source's PDF version.
                    PdfStamper stamper = sign ? PdfStamper.CreateSignature(reader, os, '\0', null, true) : new PdfStamper(reader, os);
                    work(stamper);
                    // A signing stamper is finished by sap.Close inside CloseSignature, so only
                    // the other modes close it here.
                    if (!sign)
                    {
                        stamper.Close();
                    }
                }
                stateMsg = "";
                return true;
            }
            catch (Exception ex)
            {
                // 不持密钥打开证书加密的文件时抛出 UnsupportedPdfException
                SetErrMsg(ex, ex is UnsupportedPdfException && reader == null && cert == null);
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        private void SetErrMsg(Exception ex, bool encrypted = false)
        {
            // Bad-password exceptions from either iTextSharp namespace and the encrypted case
            // share one message. Otherwise the unknown message gets the exception text appended,
            // and a step message set earlier is kept as is.
            if (encrypted || ex is iTextSharp.text.exceptions.BadPasswordException || ex is iTextSharp.text.pdf.BadPasswordException)
            {
                stateMsg = State.STR_ERR_ENCRYPTED_EDITCOPY;
            }
            else if (stateMsg == State.STR_ERR_UNKNOWN)
            {
                stateMsg = State.STR_ERR_UNKNOWN + "：" + ex.Message;
            }
        }

        /// <summary>
        /// 预留签名内容，对其余字节求 SHA-256 摘要，由 getContents 算出签名内容后填入并关闭文档。
        /// </summary>
        private static void CloseSignature(PdfSignatureAppearance sap, PdfDictionary cryptoDic, Func<byte[], byte[]> getContents)
        {
            // PreClose writes the file with a gap for /Contents and fixes the byte ranges around
            // it; the size counts hex characters.
            sap.CryptoDictionary = cryptoDic;
            NullValueDictionary<PdfName, int> exclusion = new NullValueDictionary<PdfName, int>();
            exclusion[PdfName.Contents] = SigContentsSize * 2 + 2;
            sap.PreClose(exclusion);

            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                Stream data = sap.RangeStream;
                byte[] buf = new byte[8192];
                int n;
                // RangeStream 读到末尾时返回 -1，而不是 0
                while ((n = data.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                hash = sha.Hash;
            }

            // Shorter results are zero-padded to the reserved size, e.g. 3000 bytes leave 5192
            // zeros; a result over 8192 bytes makes Array.Copy throw, and Execute reports it.
            byte[] contents = getContents(hash);
            byte[] padded = new byte[SigContentsSize];
            Array.Copy(contents, padded, contents.Length);
            PdfDictionary update = new PdfDictionary();
            update.Put(PdfName.Contents, new PdfString(padded).SetHexWriting(true));
            sap.Close(update);
        }

        // 向时间戳服务器申请对 hash 的时间戳令牌
        private byte[] GetTimeStampToken(byte[] hash)
        {
            // Asks the TSA to include its certificate in the token; the nonce is the current tick
            // count, which Validate later checks against the reply.
            TimeStampRequestGenerator gen = new TimeStampRequestGenerator();
            gen.SetCertReq(true);
            TimeStampRequest req = gen.Generate(TspAlgorithms.Sha256, hash, BigInteger.ValueOf(DateTime.Now.Ticks));
            byte[] body = req.GetEncoded();

            // Set only while the request and reply travel, so a network failure reads as an
            // unreachable time-stamp server; parsing errors fall back to unknown.
            stateMsg = State.STR_ERR_UNCONNTSA;
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(TsaUrl);
            http.Proxy = null;
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            http.ContentLength = body.Length;
            using (Stream reqStream = http.GetRequestStream())
            {
                reqStream.Write(body, 0, body.Length);
            }
            MemoryStream recv = new MemoryStream();
            using (WebResponse rep = http.GetResponse())
            using (Stream repStream = rep.GetResponseStream())
            {
                repStream.CopyTo(recv);
            }
            stateMsg = State.STR_ERR_UNKNOWN;

            TimeStampResponse resp = new TimeStampResponse(recv.ToArray());
            resp.Validate(req);
            // A reply without a token, such as a rejection, becomes an exception carrying the
            // server's status text.
            if (resp.TimeStampToken == null)
            {
                throw new TspException(resp.GetStatusString());
            }
            return resp.TimeStampToken.GetEncoded();
        }
    }
}
