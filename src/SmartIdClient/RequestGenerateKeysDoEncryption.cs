/*
 * Defines the JSON for DoOperations and DoOperationsResult. A request maps each subject key
 * identifier to a password and an index-keyed set of items, either hashes to sign or opaque
 * remote-request data. The result reply mirrors that nesting with signatures or remote responses.
 * The DoOperations reply only returns a RequestId, which is then sent in RequestDoOperationsResult
 * to poll for those results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SmartIdClient
{
    [Serializable]
    internal class RequestDoOperations : Request
    {
        /// <summary>
        /// The Common builders fill only one of these maps, so the other is null and Newtonsoft
        /// writes it as null.
        /// </summary>
        public Dictionary<string, OperSetSignature> SetSignatures { get; set; }
        public Dictionary<string, OperRemoteRequest> RemoteRequests { get; set; }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            Command = Commands.DoOperations;
        }
    }

    [Serializable]
    internal class ResponseDoOperations : Response
    {
        public ResponseDoOperations()
        {
        }

        public ResponseDoOperations(ErrorCode ec, string em = null)
            : base(ec, em)
        {
        }

        public ResponseDoOperations(Response r)
            : base(r)
        {
        }

        public ResponseDoOperations(DataError ex)
            : base(ex)
        {
        }

        /// <summary>
        /// Sent back in RequestDoOperationsResult to poll for the outcome.
        /// </summary>
        public long RequestId { get; set; }
    }

    [Serializable]
    internal class OperSetSignature
    {
        public string Password { get; set; }
        public Dictionary<int, OperSetSignatureData> SetSignaturesData { get; set; }
    }

    [Serializable]
    internal class OperSetSignatureData
    {
        public string Hash { get; set; }
    }

    [Serializable]
    internal class OperRemoteRequest
    {
        public string Password { get; set; }
        public Dictionary<int, OperRemoteRequestData> RemoteRequestData { get; set; }
    }

    [Serializable]
    internal class OperRemoteRequestData
    {
        public string Data { get; set; }
    }

    [Serializable]
    internal class RequestDoOperationsResult : Request
    {
        public long RequestId { get; set; }

        /// <summary>
        /// Limits the reply to these subject key identifiers. The Common builder always sends
        /// exactly one.
        /// </summary>
        public string[] SubjectKeyIds { get; set; }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            Command = Commands.DoOperationsResult;
        }
    }

    [Serializable]
    internal class ResponseDoOperationsResult : Response
    {
        public ResponseDoOperationsResult()
        {
        }

        public ResponseDoOperationsResult(ErrorCode ec, string em = null)
            : base(ec, em)
        {
        }

        public ResponseDoOperationsResult(Response r)
            : base(r)
        {
        }

        public ResponseDoOperationsResult(DataError ex)
            : base(ex)
        {
        }

        public Dictionary<string, ResultSetSignature> SetSignatures { get; set; }
        /// <summary>
        /// The name is singular here but plural on the request, and JSON binding follows these
        /// names. A rename on either side breaks reading.
        /// </summary>
        public Dictionary<string, ResultRemoteRequest> RemoteRequest { get; set; }
    }

    [Serializable]
    internal class ResultSetSignature
    {
        public Dictionary<int, ResultSetSignatureData> SetSignaturesData { get; set; }
    }

    [Serializable]
    internal class ResultSetSignatureData
    {
        public string Signature { get; set; }
    }

    [Serializable]
    internal class ResultRemoteRequest
    {
        public Dictionary<int, ResultRemoteRequestData> RemoteRequestData { get; set; }
    }

    [Serializable]
    internal class ResultRemoteRequestData
    {
        /// <summary>
        /// Base64 text. RemoteContextTest decodes it and passes it to LoadResponse.
        /// </summary>
        public string RemoteRequestResponse { get; set; }
    }
}
