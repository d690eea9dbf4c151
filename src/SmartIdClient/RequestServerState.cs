/*
 * Holds the shared protocol base types. Every command class derives from Request and sets Command
 * in an OnSerializing callback. Every reply derives from Response, whose constructors build an
 * error reply from a code, a message, another response or a DataError. Both enums travel as names
 * through StringEnumConverter. Cert and Encrypted on Request, with Encrypted on Response, carry
 * the base64 certificate and ciphertext of the encrypted exchange in Common.
 */
using System;
using System.Runtime.Serialization;

namespace SmartIdClient
{
    /// <summary>
    /// ServerState is value 0, so a plain Request with no subclass callback serializes with that
    /// name.
    /// </summary>
    internal enum Commands
    {
        ServerState,
        GenerateKeys,
        GenerateKeysResult,
        GetEncryptCert,
        DoOperations,
        DoOperationsResult
    }

    [Serializable]
    internal class Request
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Commands Command { get; set; }

        public string Cert { get; set; }
        public string Encrypted { get; set; }
    }

    [Serializable]
    internal class Response
    {
        public Response()
        {
        }

        /// <summary>
        /// The message is looked up through ErrorMessage, so it is null for a value with no case
        /// there.
        /// </summary>
        public Response(ErrorCode code)
        {
            ErrorCode = code;
            ErrorMessage = code.ErrorMessage();
        }

        public Response(ErrorCode code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
        }

        public Response(Response r)
        {
            ErrorCode = r.ErrorCode;
            ErrorMessage = r.ErrorMessage;
        }

        public Response(DataError ex)
        {
            ErrorCode = ex.Code;
            ErrorMessage = ex.Message;
        }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ErrorCode ErrorCode { get; set; } = ErrorCode.Ok;
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Base64 ciphertext. PostCmd_RequestDoOperationsCrypt decrypts it only when ErrorCode is
        /// Ok.
        /// </summary>
        public string Encrypted { get; set; }
    }

    [Serializable]
    internal class CryptOperResult
    {
        public CryptOperResult()
        {
        }

        /// <summary>
        /// Copies the library result code and message from the exception; P11Result is not stored
        /// and can be recomputed from CryptResult.
        /// </summary>
        public CryptOperResult(CryptographyErrorInternal ex)
        {
            CryptResult = ex.CryptResult;
            CryptMessage = ex.Message;
        }

        public int CryptResult { get; set; } = 0;
        public string CryptMessage { get; set; }
    }

    [Serializable]
    internal class RequestServerState : Request
    {

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            Command = Commands.ServerState;
        }
    }

    [Serializable]
    internal class ResponseServerState : Response
    {
        public ResponseServerState()
        {
        }

        public ResponseServerState(ErrorCode ec, string em = null)
            : base(ec, em)
        {
        }

        public ResponseServerState(Response r)
            : base(r)
        {
        }

        public ResponseServerState(DataError ex)
            : base(ex)
        {
        }

        public DateTime Timestamp { get; set; }
    }
}
