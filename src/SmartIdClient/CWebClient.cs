/*
 * Sends JSON commands and raw OCSP bytes to two fixed HTTP endpoints through one WebClient
 * subclass. GetWebRequest is called by WebClient for every upload, so every request gets the same
 * decompression, no-cache and timeout settings. PostCmd serializes an object to JSON, gzips it,
 * posts it, and deserializes the UTF-8 reply into the requested type. SendData posts bytes as they
 * are. In both methods an HTTP error status is rethrown to the caller, while any other failure
 * leaves the output at null or default.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Text;
using Newtonsoft.Json;

namespace SmartIdClient
{
    /// <summary>
    /// Клас для конекту до серверу Smart-ID
    /// </summary>
    class CWebClient : WebClient
    {
        /// <summary>
        /// ініціалізація конекту
        /// </summary>
        private const int Timeout = 10000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            // The request is cast to HttpWebRequest because the decompression and cache settings
            // below exist only on that type.
            var request = base.GetWebRequest(address) as HttpWebRequest;
            // Compressed replies arrive already unpacked, so PostCmd can decode the returned bytes
            // as UTF-8 text directly.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Each call reaches the server instead of a cached reply. The polling loops that
            // repeat the same DoOperationsResult body depend on getting a fresh answer each time.
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
            // HttpWebRequest.Timeout is in milliseconds, so 10000 is a 10-second limit.
            request.Timeout = Timeout;
            return request;
        }

        private const string SmartIdSrvUrl = "http://sid.provider.example/smartid";
        private const string OCSPSrvUrl = "http://provider.example/services/ocsp";

        /// <summary>
        /// метод, що відправляє дані на сервер, а результат відправляє в буфер
        /// </summary>
        /// <param name="sendData"></param>
        /// <param name="rcvData"></param>
        /// <typeparam name="TS"></typeparam>
        /// <typeparam name="TR"></typeparam>
        public void PostCmd<TS, TR>(TS sendData, out TR rcvData)
        {
            // Set first so that every path that returns without a reply leaves null for reference
            // types or the type's default value.
            rcvData = default;
            var jsonString = JsonConvert.SerializeObject(sendData);
            var dataString = Encoding.UTF8.GetBytes(jsonString);

            // The result stays null unless UploadData returns, and the check below then skips
            // deserialization.
            byte[] ret = null;
            using (var ms = new MemoryStream())
            {
                // The GZipStream must be disposed before ms.ToArray() runs, because disposing
                // writes the final compressed block and trailer. Reading the array earlier would
                // give a truncated gzip body.
                using (var zip = new GZipStream(ms, CompressionMode.Compress))
                {
                    zip.Write(dataString, 0, dataString.Length);
                }
                dataString = ms.ToArray();
            }

            Headers[HttpRequestHeader.ContentType] = "application/json";
            // Content-Encoding tells the server that the JSON body is gzip-compressed, matching
            // the compression done above.
            Headers[HttpRequestHeader.ContentEncoding] = "gzip";
            try
            {
                // UploadData with no method argument uses POST.
                ret = UploadData(SmartIdSrvUrl, dataString);
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError)
            {
                throw;
            }
            catch
            {
                ret = null;
            }

            if (ret != null)
            {
                jsonString = Encoding.UTF8.GetString(ret);
                rcvData = JsonConvert.DeserializeObject<TR>(jsonString);
            }
        }

        /// <summary>
        /// метод для OCSP
        /// </summary>
        /// <param name="sendData"></param>
        /// <param name="rcvData"></param>
        public void SendData(byte[] sendData, out byte[] rcvData)
        {
            // The body is sent as raw binary with no JSON wrapping and no compression, unlike
            // PostCmd.
            Headers[HttpRequestHeader.ContentType] = "application/octet-stream";

            try
            {
                rcvData = UploadData(OCSPSrvUrl, "POST", sendData);
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError)
            {
                // As in PostCmd, only protocol errors propagate. Other failures make rcvData null,
                // which callers check before using it.
                throw;
            }
            catch
            {
                rcvData = null;
            }
        }
    }
}
