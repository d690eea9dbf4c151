/*
 * Defines the GenerateKeysResult command, which polls by the RequestId from a GenerateKeys reply.
 * The response adds two string fields whose names pair them with Request1 and Request2 of the key
 * generation request.
 */
using System;
using System.Runtime.Serialization;

namespace SmartIdClient
{
    /*
    POST /smartid HTTP/1.1
    Content-Type: application/json

    {
    "Command":"GenerateKeysResult",
    "Cert":"base64",
    "RequestId":1234567890123
    }
    */
    [Serializable]
    internal class RequestGenerateKeysResult : Request
    {
        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            Command = Commands.GenerateKeysResult;
        }

        public long RequestId { get; set; }
    }

    [Serializable]
    internal class ResponseGenerateKeysResult : Response
    {
        public ResponseGenerateKeysResult()
        {
        }

        public ResponseGenerateKeysResult(ErrorCode ec, string em = null)
            : base(ec, em)
        {
        }

        public ResponseGenerateKeysResult(Response r)
            : base(r)
        {
        }

        public ResponseGenerateKeysResult(DataError ex)
            : base(ex)
        {
        }



        public string Request1P10 { get; set; }
        public string Request2P10 { get; set; }
    }
}
