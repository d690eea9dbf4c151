/*
 * Заглушка (stand-in) сервісу Smart-ID (POST /smartid) і сервісу OCSP (POST /services/ocsp) провайдера.
 * Тримає ключі користувачів (Keys/<ідентифікатор ключа>.key, контейнери CSPLibNET) і їхні сертифікати,
 * при старті робить власний ключ шифрування. Слухає 127.0.0.1:5080 (інша адреса: --urls);
 * клієнт доходить сюди через http_proxy=http://127.0.0.1:5080.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CSPLibNET;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using SmartIdClient;

namespace SmartIdServer
{
    /// <summary>
    /// At start, every *.key file in Keys becomes a container keyed by its file name, every *.crt
    /// file is kept for OCSP checks, and a fresh unencrypted key pair is made for the secure
    /// channel. A /smartid body that carries Encrypted is opened with that key and the sender's
    /// Cert, handled again as plain JSON, and the answer is sealed back to the same certificate.
    /// DoOperations turns a missing key or a CryptographicException into a DataError that fails the
    /// whole batch. It stores each result under an id counting up from 1 for DoOperationsResult. An
    /// OCSP request is accepted only if its signature verifies against a loaded certificate.
    /// </summary>
    public class Server
    {
        private readonly Dictionary<string, byte[]> keys;
        private readonly List<byte[]> certs;
        private readonly KeyContainerRequest own = CSP.CreateSelfSignedCertificate("CN=Smart-ID Server", 0, null);
        private readonly ConcurrentDictionary<long, ResponseDoOperationsResult> results = new();
        private long lastRequestId;

        private Server(string keysDir)
        {
            keys = Directory.GetFiles(keysDir, "*.key").ToDictionary(Path.GetFileNameWithoutExtension, File.ReadAllBytes);
            certs = Directory.GetFiles(keysDir, "*.crt").Select(File.ReadAllBytes).ToList();
        }

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
            builder.Services.AddRequestDecompression();
            var app = builder.Build();
            app.UseRequestDecompression();

            var server = new Server(Path.Combine(AppContext.BaseDirectory, "Keys"));
            app.MapPost("/smartid", async (HttpRequest request) =>
                Results.Text(server.Handle(await new StreamReader(request.Body).ReadToEndAsync()), "application/json"));
            app.MapPost("/services/ocsp", async (HttpRequest request) =>
            {
                using var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                return Results.Text(server.Ocsp(body.ToArray()));
            });
            return app;
        }

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        private string Handle(string json)
        {
            var request = JsonConvert.DeserializeObject<Request>(json);
            if (request.Encrypted != null)
            {
                /* запит захищеного каналу: відкривається ключем сервера, відповідь шифрується відправнику */
                var cert = Convert.FromBase64String(request.Cert);
                var data = CSP.DecryptData(Convert.FromBase64String(request.Encrypted), own.getContainer(), null,
                    cert, own.getRequest(), null);
                if (data == null) return JsonConvert.SerializeObject(new Response(ErrorCode.CrytographyError));
                var answer = Encoding.UTF8.GetBytes(Handle(Encoding.UTF8.GetString(data)));
                var envelope = CSP.EncryptDataSp(answer, own.getContainer(), null, own.getRequest(), cert, null, 1, 0);
                return JsonConvert.SerializeObject(new Response { Encrypted = Convert.ToBase64String(envelope) });
            }

            Response response = request.Command switch
            {
                Commands.GetEncryptCert => new ResponseGetEncryptCert { Data = Convert.ToBase64String(own.getRequest()) },
                Commands.DoOperations => DoOperations(JsonConvert.DeserializeObject<RequestDoOperations>(json)),
                Commands.DoOperationsResult => results.TryGetValue(
                    JsonConvert.DeserializeObject<RequestDoOperationsResult>(json).RequestId, out var result)
                    ? result
                    : new ResponseDoOperationsResult(ErrorCode.RequestNotFound),
                _ => new Response(ErrorCode.InvalidQueryParameter)
            };
            return JsonConvert.SerializeObject(response);
        }

        private ResponseDoOperations DoOperations(RequestDoOperations request)
        {
            try
            {
                var result = new ResponseDoOperationsResult
                {
                    SetSignatures = request.SetSignatures?.ToDictionary(s => s.Key, s => new ResultSetSignature
                    {
                        SetSignaturesData = s.Value.SetSignaturesData.ToDictionary(d => d.Key, d => new ResultSetSignatureData
                        {
                            Signature = ApplyKey(s.Key, s.Value.Password,
                                (key, password) => CSP.SignHash(Convert.FromBase64String(d.Value.Hash), key, password))
                        })
                    }),
                    RemoteRequest = request.RemoteRequests?.ToDictionary(r => r.Key, r => new ResultRemoteRequest
                    {
                        RemoteRequestData = r.Value.RemoteRequestData.ToDictionary(d => d.Key, d => new ResultRemoteRequestData
                        {
                            RemoteRequestResponse = ApplyKey(r.Key, r.Value.Password,
                                (key, password) => RemoteContext.ApplyKey(Convert.FromBase64String(d.Value.Data), key, password))
                        })
                    })
                };
                var requestId = Interlocked.Increment(ref lastRequestId);
                results[requestId] = result;
                return new ResponseDoOperations { RequestId = requestId };
            }
            catch (DataError ex)
            {
                return new ResponseDoOperations(ex);
            }
        }

        private string ApplyKey(string keyId, string password, Func<byte[], byte[], byte[]> operation)
        {
            if (!keys.TryGetValue(keyId, out var key)) throw new DataError(ErrorCode.PkivateKeyNotFound);
            try
            {
                return Convert.ToBase64String(operation(key, Encoding.UTF8.GetBytes(password ?? "")));
            }
            catch (CryptographicException)
            {
                throw new DataError(ErrorCode.InvalidPrivateKeyPassword);
            }
        }

        /* OCSP: підпис запиту має бути ключем одного з користувачів; статус кожного сертифіката з запиту */
        private string Ocsp(byte[] request)
        {
            if (!certs.Any(cert => CSP.VerifyData(request, cert))) return "unauthorized\n";
            var keyIds = Encoding.UTF8.GetString(CSP.GetSignedDataContent(request)).Split('\n');
            return string.Concat(keyIds.Select(keyId => $"{keyId}: {(keys.ContainsKey(keyId) ? "good" : "unknown")}\n"));
        }
    }
}
