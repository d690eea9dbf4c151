/*
 * Each test runs one of the program's jobs against the server that ServerFixture starts once for
 * the class on port 5081. The server is reached through the process-wide default proxy. The
 * constructor gives every test a fresh temporary root with its own copy of the UserData files. It
 * then sets the working directory to root/bin/Debug/net10.0, which is three levels below
 * root/UserData. Results are read back from that copy: signatures are checked with the signer's
 * certificate, and round-tripped files are compared byte for byte with doc.pdf.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace SmartIdClient.Tests
{
    /// <summary>
    /// Роботи програми проти заглушки сервера Smart-ID на 127.0.0.1:5081, кожна у власному свіжому каталозі
    /// </summary>
    public class JobsTest : IClassFixture<JobsTest.ServerFixture>
    {
        /// <summary>
        /// Names the signer's certificate file in UserData, used to verify signatures.
        /// RecipientKeyId is the only id the OCSP test expects to be reported good.
        /// </summary>
        private const string SignerKeyId = "010000000000000000000000000000000789cd5d";
        private const string RecipientKeyId = "010000000000000000000000000000000789cd5c";

        public class ServerFixture : IDisposable
        {
            private readonly WebApplication app = SmartIdServer.Server.Create(new[] { "--urls", "http://127.0.0.1:5081" });

            /// <summary>
            /// Blocking on StartAsync makes the server listen before any test sends a request.
            /// </summary>
            public ServerFixture() => app.StartAsync().Wait();

            public void Dispose() => app.StopAsync().Wait();
        }

        private readonly string userData;

        public JobsTest()
        {
            // xUnit builds a new instance for each test, so this resets the proxy that
            // UnreachableServerIsCryptographyError points elsewhere.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:5081");
            var root = Directory.CreateTempSubdirectory().FullName;
            userData = Directory.CreateDirectory(Path.Combine(root, "UserData")).FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "UserData")))
                File.Copy(file, Path.Combine(userData, Path.GetFileName(file)));
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(root, "bin", "Debug", "net10.0")).FullName);
        }

        private byte[] Read(string name) => File.ReadAllBytes(Path.Combine(userData, name));

        /// <summary>
        /// The output file must hold a raw DER ECDSA signature over the whole of doc.pdf, made with
        /// SHA-256.
        /// </summary>
        private void AssertSignedDoc(string name)
        {
            using var cert = X509CertificateLoader.LoadCertificate(Read(SignerKeyId + ".crt"));
            using var key = cert.GetECDsaPublicKey();
            Assert.True(key.VerifyData(Read("doc.pdf"), Read(name), HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence));
        }

        /// <summary>
        /// Used for outputs that must give back the original document unchanged.
        /// </summary>
        private void AssertDoc(string name) => Assert.Equal(Read("doc.pdf"), Read(name));

        [Fact]
        public void SignsHash()
        {
            SimpleTest.SignTest();
            AssertSignedDoc("signHash.bin");
        }

        [Fact]
        public void SignsHashOverEncryptedChannel()
        {
            SimpleTest.SignCryptTest();
            AssertSignedDoc("signHashCrypt.bin");
        }

        [Fact]
        public void SignsCades()
        {
            RemoteContextTest.SignTest();
            AssertDoc("signData.bin");
        }

        [Fact]
        public void EncryptsByRemoteKey()
        {
            RemoteContextTest.EncryptTest();
            AssertDoc("decryptData.pdf");
        }

        [Fact]
        public void DecryptsByRemoteKey()
        {
            RemoteContextTest.DecryptTest();
            AssertDoc("decryptData2.pdf");
        }

        [Fact]
        public void SendsSignedOcspRequest()
        {
            RemoteContextTest.OCSPTest();
            Assert.Equal(RecipientKeyId + ": good\n", File.ReadAllText(Path.Combine(userData, "ocspResult.bin")));
        }

        [Fact]
        public void BatchesRequests()
        {
            RemoteContextTest.MultiTest();
            AssertDoc("signData.bin");
            AssertDoc("decryptData.pdf");
            AssertDoc("decryptData2.pdf");
        }

        [Fact]
        public void ServerRefusalReachesCaller()
        {
            // A wrong password makes the key import throw a CryptographicException, which the
            // server reports as InvalidPrivateKeyPassword. The id "00" has no key file, so the
            // server reports PkivateKeyNotFound.
            var hash = Convert.ToBase64String(Common.CreateHash(Read("doc.pdf")));
            Common.PostCmd_RequestDoOperations("wrong", SignerKeyId, hash, out var wrongPassword);
            Assert.Equal(ErrorCode.InvalidPrivateKeyPassword, wrongPassword.ErrorCode);
            Common.PostCmd_RequestDoOperations("P12345678!", "00", hash, out var unknownKey);
            Assert.Equal(ErrorCode.PkivateKeyNotFound, unknownKey.ErrorCode);
            // Request ids start at 1, so -1 is never stored.
            Common.PostCmd_RequestDoOperationsResult(-1, SignerKeyId, out var unknownRequest);
            Assert.Equal(ErrorCode.RequestNotFound, unknownRequest.ErrorCode);
        }

        [Fact]
        public void UnreachableServerIsCryptographyError()
        {
            // Nothing is expected to listen on port 1, so the connection fails, and the caller
            // must see that failure as CrytographyError.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            Common.PostCmd_RequestDoOperationsResult(1, SignerKeyId, out var result);
            Assert.Equal(ErrorCode.CrytographyError, result.ErrorCode);
        }
    }
}
