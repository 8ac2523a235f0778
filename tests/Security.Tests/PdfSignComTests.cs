/*
 * Exercises PdfSignCom end to end against real files. Each test builds a fresh PDF in the
 * fixture's directory and runs a signing, encryption, decryption or timestamp call. It then
 * reopens the output with iTextSharp or BouncyCastle to check what was written. The class fixture
 * creates one folder, one server URL and one self-signed certificate, shared by all tests. Each
 * test instance gets its own PdfSignCom and points the static TsaUrl at the fixture server.
 * Failure text is read through GetStateMsg right after each call and is often compared with
 * State's constants.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iTextSharp.text.pdf;
using NSPdfSignCom;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace Security.Tests
{
    // 替身服务器之外，再备好签名与加密用的证书
    public class PdfSignComFixture : VendorServerFixture
    {
        /// <summary>
        /// Password for the generated PFX, used by every signing and decryption here; the
        /// wrong-password test depends on it differing from "wrong".
        /// </summary>
        public const string Pswd = "123456";
        public readonly string PfxPath;
        public readonly string CerPath;

        public PdfSignComFixture()
        {
            // Writes Signer.pfx and Signer.cer into the fixture directory once per test class;
            // PfxPath feeds signing and decryption, CerPath feeds encryption.
            TestFiles.MakeCert(Dir, "Signer", Pswd, out PfxPath, out CerPath);
        }
    }

    // 按 ViewMode.ExecuteThread 的调用方式使用 PdfSignCom
    public class PdfSignComTests : IClassFixture<PdfSignComFixture>
    {
        private readonly PdfSignComFixture fx;
        /// <summary>
        /// xUnit constructs the test class anew for each test case, so every test starts with its
        /// own instance and its own state message.
        /// </summary>
        private readonly PdfSignCom pdfSignCom = new PdfSignCom();

        public PdfSignComTests(PdfSignComFixture fx)
        {
            this.fx = fx;
            // TsaUrl is static, so this assignment restores the fixture server for each test after
            // SilentTimestampServerIsUnconnected has pointed it at an unused port.
            PdfSignCom.TsaUrl = fx.Url;
        }

        private string Src(string name)
        {
            return TestFiles.MakePdf(fx.Dir, name);
        }

        private bool Sign(string src, string dst, bool visible, string picPath)
        {
            // Loaded from the PFX so the certificate carries its private key for signing.
            X509Certificate2 cert = new X509Certificate2(fx.PfxPath, PdfSignComFixture.Pswd);
            // Sets reason, location and contact before the signing call; the first test reads the
            // reason and location back from the signature.
            pdfSignCom.PdfSetSigPlusInfo(src, "审批通过", "北京", "admin@example.com");
            // Signs page 1 in the box from (100,100) to (300,180); VisibleSignatureHasItsRectangle
            // expects that box only when visible is true and an all-zero box otherwise.
            return pdfSignCom.PdfSignFileUseItext(src, dst, cert, 1, 100, 100, 300, 180, picPath, "", visible);
        }

        [Fact]
        public void SignedFileVerifiesAndHoldsReason()
        {
            string src = Src("sign.pdf");
            string dst = Path.Combine(fx.Dir, "sign.signed.pdf");

            // The state message is the assertion's failure text, so a failed signing reports its
            // cause.
            Assert.True(Sign(src, dst, false, ""), pdfSignCom.GetStateMsg());

            PdfReader reader = new PdfReader(dst);
            AcroFields af = reader.AcroFields;
            // The source has no signatures, so the first name is the one just added.
            string name = af.GetSignatureNames()[0];
            // Checks that the signed byte range reaches the end of the file, so nothing was
            // written after signing.
            Assert.True(af.SignatureCoversWholeDocument(name));
            PdfPkcs7 pk = af.VerifySignature(name);
            Assert.True(pk.Verify());
            Assert.Equal("审批通过", pk.Reason);
            Assert.Equal("北京", pk.Location);
            // Compares DER encodings because the two certificates come from different libraries.
            Assert.Equal(new X509Certificate2(fx.PfxPath, PdfSignComFixture.Pswd).RawData, pk.SigningCertificate.GetEncoded());
            reader.Close();
        }

        [Theory]
        [InlineData(true, 100f, 100f, 300f, 180f)]
        [InlineData(false, 0f, 0f, 0f, 0f)]
        public void VisibleSignatureHasItsRectangle(bool visible, float llx, float lly, float urx, float ury)
        {
            // The flag is part of each file name, so the two cases do not overwrite each other's
            // files.
            string src = Src("visible" + visible + ".pdf");
            string pic = Path.Combine(fx.Dir, "pic.png");
            // The picture is written and passed in both cases, but only the visible case has its
            // appearance inspected.
            File.WriteAllBytes(pic, Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFklEQVR4nGP8z8DAwMDAxMDAwMDAAAANHQEDasKb6QAAAABJRU5ErkJggg=="));
            string dst = Path.Combine(fx.Dir, "visible" + visible + ".signed.pdf");

            Assert.True(Sign(src, dst, visible, pic), pdfSignCom.GetStateMsg());

            PdfReader reader = new PdfReader(dst);
            AcroFields af = reader.AcroFields;
            string name = af.GetSignatureNames()[0];
            float[] pos = af.GetFieldPositions(name);
            // Positions come back as the page number followed by the lower-left and upper-right
            // corners, e.g. {1, 100, 100, 300, 180} for the visible case.
            Assert.Equal(new float[] { 1, llx, lly, urx, ury }, pos);
            Assert.True(af.VerifySignature(name).Verify());
            if (visible)
            {
                // 外观只有图片与说明：说明用宋体写出中文原因，不印 "Signature Not Verified"
                PdfDictionary widget = af.GetFieldItem(name).GetWidget(0);
                // Takes the normal appearance from the widget's /AP dictionary and flattens its
                // streams and names into one string.
                string ap = Appearance(widget.GetAsDict(PdfName.Ap).Get(PdfName.N));
                // The reason is searched for as its UTF-16BE bytes, each byte mapped to one char
                // by Latin-1 just as Appearance decodes the streams, so the match is byte for
                // byte.
                Assert.Contains(Latin1.GetString(Encoding.BigEndianUnicode.GetBytes("审批通过")), ap);
                Assert.Contains("/STSong-Light", ap);
                Assert.DoesNotContain("Signature Not Verified", ap);
            }
            reader.Close();
        }

        /// <summary>
        /// Latin-1 maps each byte from 0 to 255 to exactly one char, so binary stream content
        /// becomes a string without loss.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // 外观各层的内容流与其中的名字（如字体名），按 Latin-1 连成一串
        private static string Appearance(PdfObject obj)
        {
            // Resolves indirect references first, so the type checks below see the real object.
            obj = PdfReader.GetPdfObject(obj);
            string text = obj.IsName() ? obj.ToString() : "";
            // PrStream is also a PdfDictionary, so a stream contributes both its decoded bytes
            // and, below, its dictionary entries.
            if (obj is PrStream)
            {
                text += Latin1.GetString(PdfReader.GetStreamBytes((PrStream)obj));
            }
            if (obj is PdfDictionary)
            {
                foreach (PdfName key in ((PdfDictionary)obj).Keys)
                {
                    // Recurses into every entry, which reaches /Resources and names such as a
                    // font's base name; arrays yield nothing because they are neither names nor
                    // dictionaries.
                    text += Appearance(((PdfDictionary)obj).Get(key));
                }
            }
            return text;
        }

        [Theory]
        [InlineData(2, "AESV2")]
        [InlineData(3, "AESV3")]
        public void EncryptedFileNeedsTheKeyAndDecryptsOpen(int encryMode, string cfm)
        {
            string src = Src("enc" + encryMode + ".pdf");
            string enc = Path.Combine(fx.Dir, "enc" + encryMode + ".encrypted.pdf");
            string dec = Path.Combine(fx.Dir, "enc" + encryMode + ".decrypted.pdf");

            // Encrypts to the certificate in the CER, so no password exists and opening without
            // the key is expected to throw.
            Assert.True(pdfSignCom.EncryptPdf(src, enc, fx.CerPath, encryMode), pdfSignCom.GetStateMsg());
            Assert.ThrowsAny<Exception>(() => new PdfReader(enc));
            // The encryption dictionary is not itself encrypted, so an ASCII read can find the
            // crypt filter method: mode 2 should write AESV2 and mode 3 AESV3.
            Assert.Contains("/CFM/" + cfm, Encoding.ASCII.GetString(File.ReadAllBytes(enc)));

            // Decrypts with the PFX's private key; the output must then open with no key at all.
            Assert.True(pdfSignCom.DecryptPdf(enc, dec, fx.PfxPath, PdfSignComFixture.Pswd), pdfSignCom.GetStateMsg());
            PdfReader reader = new PdfReader(dec);
            Assert.False(reader.IsEncrypted());
            // The text MakePdf wrote shows that the page content survived the round trip.
            Assert.Contains("Hello PDF", Encoding.ASCII.GetString(reader.GetPageContent(1)));
            reader.Close();
        }

        [Fact]
        public void TimestampedFileHoldsTokenOverItsBytes()
        {
            string src = Src("tsa.pdf");
            string dst = Path.Combine(fx.Dir, "tsa.stamped.pdf");

            // Uses the TSA at PdfSignCom.TsaUrl, which the constructor set to the fixture server.
            Assert.True(pdfSignCom.PdfAppendTsa(src, dst), pdfSignCom.GetStateMsg());

            PdfReader reader = new PdfReader(dst);
            AcroFields af = reader.AcroFields;
            PdfDictionary sig = af.GetSignatureDictionary(af.GetSignatureNames()[0]);
            // This subfilter marks the field as an RFC 3161 document timestamp rather than a
            // signer's signature.
            Assert.Equal("/ETSI.RFC3161", sig.GetAsName(PdfName.Subfilter).ToString());
            // ReadObject parses only the first DER object, leaving any trailing padding in the
            // /Contents placeholder unread.
            byte[] contents = sig.GetAsString(PdfName.Contents).GetOriginalBytes();
            TimeStampToken token = new TimeStampToken(new CmsSignedData(
                Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Asn1InputStream(contents).ReadObject())));
            // Throws if the token's signature does not match the fixture server's TSA certificate.
            token.Validate(fx.Server.Tsa.Certificate);

            // ByteRange holds offset and length pairs for the spans around /Contents; e.g. [0 840
            // 17226 1200] hashes bytes 0 to 839, then bytes 17226 to 18425.
            PdfArray range = sig.GetAsArray(PdfName.Byterange);
            byte[] file = File.ReadAllBytes(dst);
            using (SHA256 sha = SHA256.Create())
            {
                sha.TransformBlock(file, range.GetAsNumber(0).IntValue, range.GetAsNumber(1).IntValue, null, 0);
                sha.TransformFinalBlock(file, range.GetAsNumber(2).IntValue, range.GetAsNumber(3).IntValue);
                // The two spans hashed in order must equal the token's message imprint, so the
                // token covers exactly the bytes outside /Contents.
                Assert.Equal(sha.Hash, token.TimeStampInfo.GetMessageImprintDigest());
            }
            reader.Close();
        }

        [Fact]
        public void WrongPfxPasswordHasItsOwnMessage()
        {
            string enc = Path.Combine(fx.Dir, "pswd.encrypted.pdf");
            // Encrypted with the correct certificate, so only the password passed to DecryptPdf is
            // wrong.
            Assert.True(pdfSignCom.EncryptPdf(Src("pswd.pdf"), enc, fx.CerPath, 2));

            Assert.False(pdfSignCom.DecryptPdf(enc, Path.Combine(fx.Dir, "pswd.out.pdf"), fx.PfxPath, "wrong"));
            Assert.Equal("证书密码错误", pdfSignCom.GetStateMsg());
        }

        [Fact]
        public void SilentTimestampServerIsUnconnected()
        {
            // Nothing listens on the freshly released port, so the timestamp request cannot
            // connect.
            PdfSignCom.TsaUrl = "http://127.0.0.1:" + TestFiles.FreePort() + "/";

            Assert.False(pdfSignCom.PdfAppendTsa(Src("notsa.pdf"), Path.Combine(fx.Dir, "notsa.out.pdf")));
            Assert.Equal(State.STR_ERR_UNCONNTSA, pdfSignCom.GetStateMsg());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("user")]
        public void EncryptedSourceMayNotBeEdited(string userPswd)
        {
            // A null password stands for the certificate-encrypted case and names its files
            // "editcert".
            string name = "edit" + (userPswd ?? "cert");
            string enc = Path.Combine(fx.Dir, name + ".encrypted.pdf");
            if (userPswd == null)
            {
                Assert.True(pdfSignCom.EncryptPdf(Src(name + ".pdf"), enc, fx.CerPath, 3), pdfSignCom.GetStateMsg());
            }
            else
            {
                // 口令加密：只有所有者口令才允许编辑
                PdfStamper stamper = new PdfStamper(new PdfReader(Src(name + ".pdf")), new FileStream(enc, FileMode.Create));
                // Only printing is permitted, so an empty or "user" password is expected to open
                // the file without the rights to edit it; "owner" alone grants them.
                stamper.SetEncryption(Encoding.ASCII.GetBytes(userPswd), Encoding.ASCII.GetBytes("owner"),
                    PdfWriter.AllowPrinting, PdfWriter.ENCRYPTION_AES_128);
                stamper.Close();
            }

            // Signing and re-encrypting must both be refused with the same edit/copy message,
            // whichever way the source was encrypted.
            Assert.False(Sign(enc, Path.Combine(fx.Dir, name + ".signed.pdf"), false, ""));
            Assert.Equal(State.STR_ERR_ENCRYPTED_EDITCOPY, pdfSignCom.GetStateMsg());
            Assert.False(pdfSignCom.EncryptPdf(enc, Path.Combine(fx.Dir, name + ".enc.pdf"), fx.CerPath, 2));
            Assert.Equal(State.STR_ERR_ENCRYPTED_EDITCOPY, pdfSignCom.GetStateMsg());
        }

        [Fact]
        public void UnwritableOutputAndBadSourceAreReported()
        {
            // The directory path cannot be opened as an output file, which is reported as
            // STR_ERR_OUTPUTOPENED.
            Assert.False(pdfSignCom.EncryptPdf(Src("out.pdf"), fx.Dir, fx.CerPath, 2));
            Assert.Equal(State.STR_ERR_OUTPUTOPENED, pdfSignCom.GetStateMsg());

            string bad = Path.Combine(fx.Dir, "bad.pdf");
            File.WriteAllText(bad, "not a pdf");
            Assert.False(pdfSignCom.PdfAppendTsa(bad, Path.Combine(fx.Dir, "bad.out.pdf")));
            // A source that is not a PDF gets the generic message, which starts with
            // STR_ERR_UNKNOWN and has more text after it.
            Assert.StartsWith(State.STR_ERR_UNKNOWN, pdfSignCom.GetStateMsg());
        }

        [Fact]
        public void ExceptionToStateMsgNamesTheCause()
        {
            // Any IOException maps to the output-opened message whatever its text; other
            // exceptions keep their own text in the result.
            Assert.Equal(State.STR_ERR_OUTPUTOPENED, State.ExceptionToStateMsg(new IOException("locked")));
            string msg = State.ExceptionToStateMsg(new InvalidOperationException("坏的输入"));
            Assert.Contains("坏的输入", msg);
            Assert.NotEqual(State.STR_ERR_OUTPUTOPENED, msg);
        }
    }
}
