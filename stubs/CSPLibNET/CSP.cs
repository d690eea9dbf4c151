/*
 * Заглушка (stand-in) криптографічної бібліотеки провайдера CSPLibNET, якої не роздає жоден реєстр.
 * Лише ті члени, які викликає код. Замість ДСТУ 4145 / ГОСТ - криптографія самого .NET:
 * сертифікати X.509 з ключами EC P-256, підписи ECDSA (DER), узгодження ключів ECDH, AES-GCM, SHA-256.
 * Контейнер ключа - PKCS#8 ключа, зашифрований паролем, де він є.
 * Формат підписаних даних, конвертів і запитів RemoteContext - власний: частини з довжинами.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CSPLibNET
{
    /// <summary>
    /// Every operation uses EC P-256 keys from .NET. A key container is PKCS#8, encrypted with the
    /// password when one is given, and the same container loads as ECDsa for signing or as
    /// ECDiffieHellman for key agreement. Encryption agrees a key with the other side's certificate
    /// public key, hashes it with SHA-256, and seals with AES-GCM under a fresh 12-byte nonce,
    /// packing nonce, tag and ciphertext as Int32-length-prefixed parts; Open gives null on any
    /// failure. Signed data is Pack(content, DER signature). RemoteContext keeps each request as
    /// Pack(kind, payload) beside its local data, and the index a Request call returns selects from
    /// both lists. ApplyKey answers the packed requests in the same order, and LoadResponse must
    /// run before any Get call.
    /// </summary>
    public class CertificateInfo
    {
        public string subjectKeyIdentifier;
    }

    public class UACADESInfo
    {
    }

    public class KeyContainerRequest
    {
        private readonly byte[] container;
        private readonly byte[] request;

        internal KeyContainerRequest(byte[] container, byte[] request)
        {
            this.container = container;
            this.request = request;
        }

        public byte[] getContainer() => container;

        public byte[] getRequest() => request;
    }

    public class SignedData
    {
        private readonly byte[] bytes;

        internal SignedData(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] getBytes() => bytes;
    }

    public static class CSP
    {
        public static byte[] HashBlockData(byte[] data, byte[] cert) => SHA256.HashData(data);

        /* нова пара ключів і самопідписаний сертифікат до неї */
        public static KeyContainerRequest CreateSelfSignedCertificate(string subject, int flags, byte[] password)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest(subject ?? "CN=Smart-ID", key, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            var container = password == null
                ? key.ExportPkcs8PrivateKey()
                : key.ExportEncryptedPkcs8PrivateKey(password,
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048));
            return new KeyContainerRequest(container, cert.RawData);
        }

        public static CertificateInfo GetCertificateInfo(byte[] cert)
        {
            using var c = X509CertificateLoader.LoadCertificate(cert);
            var ski = c.Extensions.OfType<X509SubjectKeyIdentifierExtension>().First().SubjectKeyIdentifier;
            return new CertificateInfo { subjectKeyIdentifier = ski.ToLowerInvariant() };
        }

        public static byte[] EncryptDataSp(byte[] data, byte[] privateKey, byte[] password, byte[] certOriginator,
            byte[] certRecipient, byte[] ukm, int flags, int mode)
        {
            using var key = LoadKey(ECDiffieHellman.Create(), privateKey, password);
            return Seal(Agree(key, PublicKey(certRecipient)), data);
        }

        public static byte[] DecryptData(byte[] envelope, byte[] privateKey, byte[] password, byte[] certOriginator,
            byte[] certRecipient, byte[] ukm)
        {
            using var key = LoadKey(ECDiffieHellman.Create(), privateKey, password);
            return Open(Agree(key, PublicKey(certOriginator)), envelope);
        }

        /* підпис геш-значення ключем з контейнера (сторона сервера) */
        public static byte[] SignHash(byte[] hash, byte[] privateKey, byte[] password)
        {
            using var key = LoadKey(ECDsa.Create(), privateKey, password);
            return key.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence);
        }

        public static bool VerifyData(byte[] signedData, byte[] cert)
        {
            try
            {
                var parts = Unpack(signedData);
                using var c = X509CertificateLoader.LoadCertificate(cert);
                using var key = c.GetECDsaPublicKey();
                return key.VerifyData(parts[0], parts[1], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static byte[] GetSignedDataContent(byte[] signedData) => Unpack(signedData)[0];

        internal static T LoadKey<T>(T key, byte[] container, byte[] password) where T : AsymmetricAlgorithm
        {
            if (password == null)
                key.ImportPkcs8PrivateKey(container, out _);
            else
                key.ImportEncryptedPkcs8PrivateKey(password, container, out _);
            return key;
        }

        internal static byte[] PublicKey(byte[] cert)
        {
            using var c = X509CertificateLoader.LoadCertificate(cert);
            return c.PublicKey.ExportSubjectPublicKeyInfo();
        }

        internal static byte[] Agree(ECDiffieHellman key, byte[] publicKey)
        {
            using var other = ECDiffieHellman.Create();
            other.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256);
        }

        internal static byte[] Seal(byte[] key, byte[] data)
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var encrypted = new byte[data.Length];
            using var aes = new AesGcm(key, tag.Length);
            aes.Encrypt(nonce, data, encrypted, tag);
            return Pack(nonce, tag, encrypted);
        }

        /* null, якщо конверт не відкривається цим ключем */
        internal static byte[] Open(byte[] key, byte[] envelope)
        {
            try
            {
                var parts = Unpack(envelope);
                var data = new byte[parts[2].Length];
                using var aes = new AesGcm(key, parts[1].Length);
                aes.Decrypt(parts[0], parts[2], parts[1], data);
                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static byte[] Pack(params byte[][] parts)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                foreach (var part in parts)
                {
                    w.Write(part.Length);
                    w.Write(part);
                }
            }
            return ms.ToArray();
        }

        internal static byte[][] Unpack(byte[] data)
        {
            var parts = new List<byte[]>();
            using var r = new BinaryReader(new MemoryStream(data));
            while (r.BaseStream.Position < data.Length)
                parts.Add(r.ReadBytes(r.ReadInt32()));
            return parts.ToArray();
        }
    }

    /// <summary>
    /// Контекст ключа, що живе на сервері: збирає запити в один GetRequest(),
    /// а з відповіді сервера (підписи геш-значень, узгоджені ключі) завершує кожен запит
    /// </summary>
    public class RemoteContext
    {
        private const byte Sign = 1;
        private const byte Agree = 2;

        private readonly byte[] cert;
        private readonly List<byte[]> requests = new();
        private readonly List<byte[]> localData = new();
        private byte[][] responses;

        public RemoteContext(byte[] cert)
        {
            this.cert = cert;
        }

        private int Add(byte kind, byte[] payload, byte[] data)
        {
            requests.Add(CSP.Pack(new[] { kind }, payload));
            localData.Add(data);
            return requests.Count - 1;
        }

        public int RequestCADES(byte[] data, UACADESInfo layout) => Add(Sign, CSP.HashBlockData(data, cert), data);

        public int RequestEncrypted(byte[] data, byte[][] certs, byte[] ukm, int flags, int mode) =>
            Add(Agree, CSP.PublicKey(certs[0]), data);

        public int RequestDecrypted(byte[] envelope, byte[] certOriginator, byte[] ukm) =>
            Add(Agree, CSP.PublicKey(certOriginator), envelope);

        /* запит OCSP: ідентифікатори ключів сертифікатів, підписані віддаленим ключем */
        public int RequestOCSPRequest(byte[][] certs) => RequestCADES(Encoding.UTF8.GetBytes(
            string.Join("\n", certs.Select(c => CSP.GetCertificateInfo(c).subjectKeyIdentifier))), null);

        public byte[] GetRequest() => CSP.Pack(requests.ToArray());

        public void LoadResponse(byte[] response)
        {
            responses = CSP.Unpack(response);
        }

        public SignedData GetCADES(int request) => new(CSP.Pack(localData[request], responses[request]));

        public byte[] GetEncrypted(int request) => CSP.Seal(responses[request], localData[request]);

        public byte[] GetDecrypted(int request) => CSP.Open(responses[request], localData[request]);

        public byte[] GetOCSPRequest(int request) => GetCADES(request).getBytes();

        /* застосування ключа з контейнера до запиту GetRequest() (сторона сервера) */
        public static byte[] ApplyKey(byte[] request, byte[] privateKey, byte[] password)
        {
            using var signKey = CSP.LoadKey(ECDsa.Create(), privateKey, password);
            using var agreeKey = CSP.LoadKey(ECDiffieHellman.Create(), privateKey, password);
            return CSP.Pack(CSP.Unpack(request).Select(CSP.Unpack).Select(item => item[0][0] == Sign
                ? signKey.SignHash(item[1], DSASignatureFormat.Rfc3279DerSequence)
                : CSP.Agree(agreeKey, item[1])).ToArray());
        }
    }
}
