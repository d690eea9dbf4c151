/*
 * Wraps the CSP library for hashing, one-off key generation and envelope encryption, and builds
 * and posts the JSON commands for DoOperations, DoOperationsResult and GetEncryptCert. Each
 * PostCmd_ method builds a request object, creates a CWebClient for the one call, and catches
 * every exception by printing its message. That leaves the output null, except in
 * PostCmd_RequestDoOperationsResult, which always returns an object.
 * PostCmd_RequestDoOperationsCrypt adds a layer: it encrypts the serialized request with
 * EncryptDataSp, posts it inside a plain Request, and decrypts the reply with DecryptDataSp.
 */
using System;
using System.Collections.Generic;
using CSPLibNET;
using Newtonsoft.Json;
using System.Text;

namespace SmartIdClient
{
    internal static class Common
    {
        public static byte[] CreateHash(byte[] data)
        {
            return CSP.HashBlockData(data, null);
        }

        /// <summary>
        /// The library result is split between the outputs: its container goes out as privateKey
        /// and its request bytes go out as cert.
        /// </summary>
        public static void GetCert(out byte[] cert, out byte[] privateKey, out byte[] privateKeyPassword)
        {
            // The same null is passed to the library and returned. Later EncryptDataSp and
            // DecryptDataSp calls therefore receive it back as the key password.
            privateKeyPassword = null;

            /* генерація нових ключів користувача і самопідписаної внутрішньої смарт-сертифікат */
            var ret1 = CSP.CreateSelfSignedCertificate(null, 0, privateKeyPassword);
            privateKey = ret1.getContainer();
            cert = ret1.getRequest();
        }

        /// <summary>
        /// Callers pass key material first and data last. The library call takes the data first, so
        /// only the order changes here.
        /// </summary>
        public static void EncryptDataSp(byte[] originatorPrivateKey, byte[] password, byte[] certOriginator,
            byte[] certRecipient, byte[] data, out byte[] envelope)
        {
            envelope = CSP.EncryptDataSp(data, originatorPrivateKey, password, certOriginator, certRecipient, null, 1, 0); /* зашифрування результату */
        }

        /// <summary>
        /// The two certificate parameters are passed through in the order given. Callers swap them
        /// depending on which side produced the envelope.
        /// </summary>
        public static void DecryptDataSp(byte[] recipientPrivateKey, byte[] password, byte[] certOriginator,
            byte[] certRecipient, byte[] envelope, out byte[] data)
        {
            data = CSP.DecryptData(envelope, recipientPrivateKey, password, certOriginator, certRecipient, null);
        }

        /// <summary>
        /// Builds a one-entry map keyed by the subject key identifier, holding one item at index 0
        /// with the base64 payload. The result reader in RemoteContextTest looks up the same key
        /// and index 0.
        /// </summary>
        public static void PostCmd_RequestDoOperationsRemote(string pass, string keyId, string b64Data, out ResponseDoOperations ret)
        {
            ret = null;

            try
            {
                var req = new RequestDoOperations
                {
                    RemoteRequests = new()
                    {
                        {
                            keyId, new OperRemoteRequest
                            {
                                Password = pass,
                                RemoteRequestData = new Dictionary<int, OperRemoteRequestData>()
                                {
                                    {
                                        0, new OperRemoteRequestData
                                        {
                                            Data = b64Data
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                // The client lives until the end of the try block. A rethrown protocol error from
                // PostCmd is caught below and printed, and ret stays null.
                using var webClient = new CWebClient();
                webClient.PostCmd(req, out ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same shape as the remote-request builder, but fills SetSignatures with a hash string
        /// instead of RemoteRequests.
        /// </summary>
        public static void PostCmd_RequestDoOperations(string pass, string keyId, string hash,
            out ResponseDoOperations ret)
        {
            ret = null;

            try
            {
                var req = new RequestDoOperations
                {
                    SetSignatures = new()
                    {
                        {
                            keyId, new OperSetSignature
                            {
                                Password = pass,
                                SetSignaturesData = new Dictionary<int, OperSetSignatureData>()
                                {
                                    {
                                        0, new OperSetSignatureData
                                        {
                                            Hash = hash
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                using var webClient = new CWebClient();
                webClient.PostCmd(req, out ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Sends the same SetSignatures request as PostCmd_RequestDoOperations, but as ciphertext.
        /// The JSON is encrypted from the originator to certRecipient and wrapped in a Request
        /// holding the originator certificate. The reply's Encrypted field is decrypted back into a
        /// ResponseDoOperations.
        /// </summary>
        public static void PostCmd_RequestDoOperationsCrypt(
            string pass, string keyId, string hash,
            byte[] certRecipient,
            byte[] certOriginator, byte[] originatorPrivateKey, byte[] passwordOriginator,
            out ResponseDoOperations ret)
        {
            ret = null;
            try
            {
                var reqTest = new RequestDoOperations
                {
                    SetSignatures = new()
                    {
                        {
                            keyId, new OperSetSignature
                            {
                                Password = pass,
                                SetSignaturesData = new Dictionary<int, OperSetSignatureData>
                                {
                                    {
                                        0, new OperSetSignatureData
                                        {
                                            Hash = hash
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                var t = JsonConvert.SerializeObject(reqTest);
                // The plaintext that gets encrypted is the UTF-8 bytes of the full JSON request.
                var reqData = Encoding.UTF8.GetBytes(t);

                EncryptDataSp(originatorPrivateKey, passwordOriginator, certOriginator, certRecipient, reqData,
                    out var encData);
                if (encData != null)
                {
                    // Both the originator certificate and the ciphertext travel as base64 strings
                    // in the outer request.
                    var req = new Request {Cert = Convert.ToBase64String(certOriginator), Encrypted = Convert.ToBase64String(encData)};
                    using var webClient = new CWebClient();
                    // The reply is read as the base Response type, because only ErrorCode and
                    // Encrypted are needed from it.
                    webClient.PostCmd(req, out Response smartIdResponse);

                    // A null reply or any non-Ok code leaves ret null. For decryption, the
                    // certificates are passed swapped compared with encryption: certRecipient is
                    // given as the sender because the reply comes from that side.
                    if (smartIdResponse is {ErrorCode: ErrorCode.Ok})
                    {
                        //Декодування відповіді сервера шифрування
                        DecryptDataSp(originatorPrivateKey, passwordOriginator, certRecipient, certOriginator,
                            Convert.FromBase64String(smartIdResponse.Encrypted), out var respData);
                        if (respData != null)
                        {
                            t = Encoding.UTF8.GetString(respData);
                            ret = JsonConvert.DeserializeObject<ResponseDoOperations>(t);
                        }
                    }
                }
                else
                {
                    // A null envelope becomes an exception only so that the catch below prints it;
                    // ret stays null.
                    throw new Exception("CryptoError code: {res}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other builders, this one never returns null. An empty reply or any exception,
        /// including a rethrown HTTP error, becomes a CrytographyError response. Polling loops that
        /// read ErrorCode at once therefore get a code that ends them.
        /// </summary>
        public static void PostCmd_RequestDoOperationsResult(long requestId, string keyId,
            out ResponseDoOperationsResult ret)
        {
            ret = null;

            try
            {
                // Asks for the result of one earlier request, identified by its RequestId, and
                // filters it to a single subject key identifier.
                var req = new RequestDoOperationsResult {RequestId = requestId, SubjectKeyIds = new[] {keyId}};

                using var webClient = new CWebClient();
                webClient.PostCmd(req, out ret);
                ret ??= new ResponseDoOperationsResult(ErrorCode.CrytographyError);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                ret = new ResponseDoOperationsResult(ErrorCode.CrytographyError);
            }
        }

        public static void PostCmd_RequestGetEncryptCert(out ResponseGetEncryptCert ret)
        {
            ret = null;

            var req = new RequestGetEncryptCert();
            try
            {
                using var webClient = new CWebClient();
                webClient.PostCmd(req, out ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

    }
}
