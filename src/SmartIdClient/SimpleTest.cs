/*
 * Runs two signing round trips against a remote service. Each hashes a local PDF and sends the
 * Base64 hash with the signer certificate's subject key identifier. It then polls for the result
 * and writes the first returned signature to a file. The second path first fetches the server's
 * encryption certificate and a local originator certificate and key for the encrypted request.
 * Both paths share WriteSignature, which needs the RequestId returned by the preceding operation
 * call.
 */
using System;
using System.IO;
using System.Threading;
using CSPLibNET;

namespace SmartIdClient
{
    public static class SimpleTest
    {
        public static void Run()
        {
            SignTest();
            SignCryptTest();
        }

        public static void SignTest()
        {
            var data = File.ReadAllBytes(@"../../../UserData/doc.pdf");
            const string fileCertSigner = @"../../../UserData/010000000000000000000000000000000789cd5d.crt";
            // The subject key identifier names the signer key in the request and is later used to
            // look up the result in SetSignatures.
            var certInfo = CSP.GetCertificateInfo(File.ReadAllBytes(fileCertSigner));

            var hash = Convert.ToBase64String(Common.CreateHash(data));
            Common.PostCmd_RequestDoOperations("P12345678!", certInfo.subjectKeyIdentifier, hash, out var sresponse);
            WriteSignature(sresponse, certInfo.subjectKeyIdentifier, @"../../../UserData/signHash.bin");
        }

        public static void SignCryptTest()
        {
            var data = File.ReadAllBytes(@"../../../UserData/doc.pdf");
            const string fileCertSigner = @"../../../UserData/010000000000000000000000000000000789cd5d.crt";
            var certInfo = CSP.GetCertificateInfo(File.ReadAllBytes(fileCertSigner));

            /* сертифікат шифрування сервера та власний одноразовий ключ для захищеного каналу */
            Common.PostCmd_RequestGetEncryptCert(out var encryptCert);
            var certRecipient = Convert.FromBase64String(encryptCert.Data);
            // The originator certificate, key and password are passed unchanged to the encrypted
            // request.
            Common.GetCert(out var certOriginator, out var privateKeyOriginator, out var passwordOriginator);

            var hash = Convert.ToBase64String(Common.CreateHash(data));
            Common.PostCmd_RequestDoOperationsCrypt("P12345678!", certInfo.subjectKeyIdentifier, hash,
                certRecipient, certOriginator, privateKeyOriginator, passwordOriginator, out var sresponse);
            WriteSignature(sresponse, certInfo.subjectKeyIdentifier, @"../../../UserData/signHashCrypt.bin");
        }

        private static void WriteSignature(ResponseDoOperations sresponse, string keyId, string fileName)
        {
            // Seeded with RequestProcessing so the loop polls at least once.
            var result = new ResponseDoOperationsResult(ErrorCode.RequestProcessing);

            while (result.ErrorCode == ErrorCode.RequestProcessing)
            {
                Common.PostCmd_RequestDoOperationsResult(sresponse.RequestId, keyId, out result);
                // Any code other than Ok or RequestProcessing returns without writing a file; Ok
                // ends the loop after one more 100 ms sleep.
                if (result.ErrorCode != ErrorCode.Ok && result.ErrorCode != ErrorCode.RequestProcessing) return;
                Thread.Sleep(100);
            }

            // Only the first signature entry for this key identifier is written.
            var signature = Convert.FromBase64String(result.SetSignatures[keyId].SetSignaturesData[0].Signature);
            File.WriteAllBytes(fileName, signature);
        }
    }
}
