/*
 * Exercises server-side key operations through a RemoteContext. Each test builds the context from
 * a certificate and queues one or more operations, keeping the returned handles. It then takes the
 * context's combined request bytes, posts them in base64 as a RemoteRequests command, and polls
 * DoOperationsResult every 100 ms while the code is RequestProcessing. The response stored under
 * the same subject key identifier and index 0 is fed back with LoadResponse. Only after that are
 * the saved handles exchanged for results, which are written to files in the relative UserData
 * folder. Any code other than Ok or RequestProcessing ends a test silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CSPLibNET;

namespace SmartIdClient
{
    public static class RemoteContextTest
    {
        /// <summary>
        /// The tests run one after another in this order. Each reads its own inputs, and MultiTest
        /// rewrites the output files the earlier tests produced.
        /// </summary>
        public static void Run()
        {
            SignTest();
            EncryptTest();
            DecryptTest();
            OCSPTest();
            MultiTest();
        }

        public static void SignTest()
        {
            var data = File.ReadAllBytes(@"../../../UserData/doc.pdf");
            const string fileCertSigner = @"../../../UserData/010000000000000000000000000000000789cd5d.crt";
            var cert = File.ReadAllBytes(fileCertSigner);
            // The certificate's subject key identifier is used twice: as the dictionary key in the
            // request, and again to find the matching entry in the result.
            var certInfo = CSP.GetCertificateInfo(cert);

            /* формуємо контекст для роботи з криптографічними функціями на сервері */
            var rc = new RemoteContext(cert);

            // layout підпису.
            var layout = new UACADESInfo();
            // The returned handle is not the signature. It is redeemed with GetCADES only after
            // LoadResponse has supplied the server's answer.
            var cadesRequest = rc.RequestCADES(data, layout);

            /* запит на підпис можна отримати з контексту та передати на сервер для обробки */
            var cadesRequestData = rc.GetRequest();
            // The request bytes are base64-encoded because the Data field of the JSON command is a
            // string.
            var sCadesRequestData = Convert.ToBase64String(cadesRequestData);
            Common.PostCmd_RequestDoOperationsRemote("P12345678!", certInfo.subjectKeyIdentifier,
                 sCadesRequestData, out var sresponse);
            // Seeded with RequestProcessing so the polling loop body runs at least once.
            var result = new ResponseDoOperationsResult(ErrorCode.RequestProcessing);

            while (result.ErrorCode == ErrorCode.RequestProcessing)
            {
                Common.PostCmd_RequestDoOperationsResult(sresponse.RequestId, certInfo.subjectKeyIdentifier, out result);
                // Leaves the test without an exception on any code other than Ok or
                // RequestProcessing, so nothing is written.
                if (result.ErrorCode != ErrorCode.Ok && result.ErrorCode != ErrorCode.RequestProcessing) return;
                // The loop has no attempt limit. It keeps polling for as long as the server
                // answers RequestProcessing.
                Thread.Sleep(100);
            }

            // Index 0 matches the single item index used by PostCmd_RequestDoOperationsRemote.
            var cadesResponse = Convert.FromBase64String(result.RemoteRequest[certInfo.subjectKeyIdentifier].RemoteRequestData[0].RemoteRequestResponse);
            // LoadResponse must run before any Get call on this context, because the handles are
            // resolved from the loaded response.
            rc.LoadResponse(cadesResponse);

            var signedData = rc.GetCADES(cadesRequest).getBytes();
            // The signed data is checked against the signer certificate first. The content is
            // written only if verification passes and content is returned.
            if (CSP.VerifyData(signedData, cert))
            {
                var signPkcs7 = CSP.GetSignedDataContent(signedData);
                if (signPkcs7 != null)
                {
                    File.WriteAllBytes(@"../../../UserData/signData.bin", signPkcs7);
                }
            }
        }

        /// <summary>
        /// Here the server-side key acts as the sender. The context encrypts to a freshly generated
        /// local certificate, and the local private key then decrypts the result, so the output
        /// file holds the round-tripped document.
        /// </summary>
        public static void EncryptTest()
        {
            var data = File.ReadAllBytes(@"../../../UserData/doc.pdf");
            const string fileCertRecipient = @"../../../UserData/010000000000000000000000000000000789cd5c.crt";
            var certRecipient = File.ReadAllBytes(fileCertRecipient);

            // Creates a new local key pair and certificate on every run, used only as the
            // encryption target.
            Common.GetCert(out var certOriginator, out var privateKeyOriginator, out var passwordOriginator);
            var certInfo = CSP.GetCertificateInfo(certRecipient);
            var rc = new RemoteContext(certRecipient);
            var certs = new List<byte[]> { certOriginator };

            // The certificate list names the local originator as the recipient of the envelope,
            // while the context itself was built from certRecipient.
            var encryptedEnvelope = rc.RequestEncrypted(data, certs.ToArray(), null, -1, 0);
            var rcData = rc.GetRequest();
            var sRequestData = Convert.ToBase64String(rcData);
            Common.PostCmd_RequestDoOperationsRemote("P12345678!", certInfo.subjectKeyIdentifier,
                 sRequestData, out var sresponse);
            var result = new ResponseDoOperationsResult(ErrorCode.RequestProcessing);

            while (result.ErrorCode == ErrorCode.RequestProcessing)
            {
                Common.PostCmd_RequestDoOperationsResult(sresponse.RequestId, certInfo.subjectKeyIdentifier, out result);
                if (result.ErrorCode != ErrorCode.Ok && result.ErrorCode != ErrorCode.RequestProcessing) return;
                Thread.Sleep(100);
            }
            var encryptResp = Convert.FromBase64String(result.RemoteRequest[certInfo.subjectKeyIdentifier].RemoteRequestData[0].RemoteRequestResponse);
            rc.LoadResponse(encryptResp);
            var encryptedData = rc.GetEncrypted(encryptedEnvelope);
            // certRecipient is passed as the sender's certificate because the server-side key
            // wrapped this envelope.
            Common.DecryptDataSp(privateKeyOriginator, passwordOriginator, certRecipient, certOriginator, encryptedData, out var decryptedData);
            if (decryptedData != null)
            {
                File.WriteAllBytes(@"../../../UserData/decryptData.pdf", decryptedData);
            }
        }

        /// <summary>
        /// The reverse of EncryptTest: the document is encrypted locally from a generated key to
        /// certRecipient. The server-side key behind certRecipient then decrypts it through the
        /// context.
        /// </summary>
        public static void DecryptTest()
        {
            var data = File.ReadAllBytes(@"../../../UserData/doc.pdf");
            const string fileCertRecipient = @"../../../UserData/010000000000000000000000000000000789cd5c.crt";
            var certRecipient = File.ReadAllBytes(fileCertRecipient);

            Common.GetCert(out var certOriginator, out var privateKeyOriginator, out var passwordOriginator);

            Common.EncryptDataSp(privateKeyOriginator, passwordOriginator, certOriginator, certRecipient, data, out var encryptedEnvelope);

            var certInfo = CSP.GetCertificateInfo(certRecipient);
            var rc = new RemoteContext(certRecipient);

            // The context needs the sender's certificate to open an envelope produced by the local
            // key.
            var decryptedEnvelope = rc.RequestDecrypted(encryptedEnvelope, certOriginator, null);
            var rcData = rc.GetRequest();
            var sRequestData = Convert.ToBase64String(rcData);
            Common.PostCmd_RequestDoOperationsRemote("P12345678!", certInfo.subjectKeyIdentifier,
                 sRequestData, out var sresponse);
            var result = new ResponseDoOperationsResult(ErrorCode.RequestProcessing);

            while (result.ErrorCode == ErrorCode.RequestProcessing)
            {
                Common.PostCmd_RequestDoOperationsResult(sresponse.RequestId, certInfo.subjectKeyIdentifier, out result);
                if (result.ErrorCode != ErrorCode.Ok && result.ErrorCode != ErrorCode.RequestProcessing) return;
                Thread.Sleep(100);
            }
            var decryptResp = Convert.FromBase64String(result.RemoteRequest[certInfo.subjectKeyIdentifier].RemoteRequestData[0].RemoteRequestResponse);
            rc.LoadResponse(decryptResp);
            var decryptedData = rc.GetDecrypted(decryptedEnvelope);
            if (decryptedData != null)
            {
                File.WriteAllBytes(@"../../../UserData/decryptData2.pdf", decryptedData);
            }
        }

        /// <summary>
        /// The context builds an OCSP request for the certificate itself. After the server step,
        /// GetOCSPRequest returns the finished request bytes, which are posted to the OCSP endpoint
        /// with SendData. The raw answer is written to a file.
        /// </summary>
        public static void OCSPTest()
        {
            const string fileCert = @"../../../UserData/010000000000000000000000000000000789cd5c.crt";
            var cert = File.ReadAllBytes(fileCert);
            var rc = new RemoteContext(cert);
            var certs = new List<byte[]> { cert };

            var ocspRequest = rc.RequestOCSPRequest(certs.ToArray());
            var smartIdRequest = rc.GetRequest();
            var sRequestData = Convert.ToBase64String(smartIdRequest);
            var certInfo = CSP.GetCertificateInfo(cert);
            Common.PostCmd_RequestDoOperationsRemote("P12345678!", certInfo.subjectKeyIdentifier,
                sRequestData, out var sresponse);
            var result = new ResponseDoOperationsResult(ErrorCode.RequestProcessing);

            while (result.ErrorCode == ErrorCode.RequestProcessing)
            {
                Common.PostCmd_RequestDoOperationsResult(sresponse.RequestId, certInfo.subjectKeyIdentifier, out result);
                if (result.ErrorCode != ErrorCode.Ok && result.ErrorCode != ErrorCode.RequestProcessing) return;
                Thread.Sleep(100);
            }
            var ocspResponse = Convert.FromBase64String(result.RemoteRequest[certInfo.subjectKeyIdentifier].RemoteRequestData[0].RemoteRequestResponse);
            rc.LoadResponse(ocspResponse);
            var ocspRequestPost = rc.GetOCSPRequest(ocspRequest);
            // A null request or a null OCSP reply skips the write. SendData only rethrows HTTP
            // error statuses.
            if (ocspRequestPost != null)
            {
                using var client = new CWebClient();
                client.SendData(ocspRequestPost, out var ocspResult);
                if (ocspResult != null)
                {
                    File.WriteAllBytes(@"../../../UserData/ocspResult.bin", ocspResult);
                }
            }
        }

        /// <summary>
        /// Queues a CAdES signature, an encryption and a decryption on one context, then does a
        /// single post and poll for all three. Each saved handle is redeemed separately afterwards.
        /// The signer and recipient paths name the same certificate file, so the context's key both
        /// signs and decrypts the envelope made for certRecipient.
        /// </summary>
        public static void MultiTest()
        {
            var data = File.ReadAllBytes(@"../../../UserData/doc.pdf");
            const string fileCertSigner = @"../../../UserData/010000000000000000000000000000000789cd5c.crt";
            var certSigner = File.ReadAllBytes(fileCertSigner);
            const string fileCertRecipient = @"../../../UserData/010000000000000000000000000000000789cd5c.crt";
            var certRecipient = File.ReadAllBytes(fileCertRecipient);
            var certInfo = CSP.GetCertificateInfo(certSigner);
            var rc = new RemoteContext(certSigner);
            var layout = new UACADESInfo();
            // First local key pair: the target of the queued encryption, later used to decrypt its
            // result.
            Common.GetCert(out var certOriginator, out var privateKeyOriginator, out var passwordOriginator);
            var cadesRequest = rc.RequestCADES(data, layout);
            var certs = new List<byte[]> { certOriginator };
            var encryptedEnvelope = rc.RequestEncrypted(data, certs.ToArray(), null, -1, 0);
            // Second local key pair: the sender of the envelope that the server-side key is asked
            // to decrypt.
            Common.GetCert(out var certOriginator1, out var privateKeyOriginator1, out var passwordOriginator1);
            Common.EncryptDataSp(privateKeyOriginator1, passwordOriginator1, certOriginator1, certRecipient, data, out var encryptedEnvelope1);

            var decryptedEnvelope = rc.RequestDecrypted(encryptedEnvelope1, certOriginator1, null);
            var rcData = rc.GetRequest();
            var sRequestData = Convert.ToBase64String(rcData);
            Common.PostCmd_RequestDoOperationsRemote("P12345678!", certInfo.subjectKeyIdentifier,
                 sRequestData, out var sresponse);
            var result = new ResponseDoOperationsResult(ErrorCode.RequestProcessing);

            while (result.ErrorCode == ErrorCode.RequestProcessing)
            {
                Common.PostCmd_RequestDoOperationsResult(sresponse.RequestId, certInfo.subjectKeyIdentifier, out result);
                if (result.ErrorCode != ErrorCode.Ok && result.ErrorCode != ErrorCode.RequestProcessing) return;
                Thread.Sleep(100);
            }

            var multiResponse = Convert.FromBase64String(result.RemoteRequest[certInfo.subjectKeyIdentifier].RemoteRequestData[0].RemoteRequestResponse);
            rc.LoadResponse(multiResponse);

            // The three results are read in any order after the one LoadResponse, each through the
            // handle its request returned.
            var signedData = rc.GetCADES(cadesRequest).getBytes();
            if (CSP.VerifyData(signedData, certSigner))
            {
                var signPkcs7 = CSP.GetSignedDataContent(signedData);
                if (signPkcs7 != null)
                {
                    File.WriteAllBytes(@"../../../UserData/signData.bin", signPkcs7);
                }
            }

            var encryptResp = rc.GetEncrypted(encryptedEnvelope);
            Common.DecryptDataSp(privateKeyOriginator, passwordOriginator, certRecipient, certOriginator, encryptResp, out var decryptedData);
            if (decryptedData != null)
            {
                File.WriteAllBytes(@"../../../UserData/decryptData.pdf", decryptedData);
            }

            var decryptResp = rc.GetDecrypted(decryptedEnvelope);
            if (decryptResp != null)
            {
                File.WriteAllBytes(@"../../../UserData/decryptData2.pdf", decryptResp);
            }
        }
    }
}
