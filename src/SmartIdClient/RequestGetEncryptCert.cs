/*
 * Defines the GetEncryptCert command, which carries nothing beyond its Command name. The
 * response's single Data string holds the answer; Common.PostCmd_RequestGetEncryptCert posts this
 * request.
 */
using System;
using System.Runtime.Serialization;

namespace SmartIdClient
{
   [Serializable]
   internal class RequestGetEncryptCert : Request
   {
       [OnSerializing]
       internal void OnSerializingMethod(StreamingContext context)
       {
           Command = Commands.GetEncryptCert;
       }
   }

   [Serializable]
   internal class ResponseGetEncryptCert : Response
   {
       public ResponseGetEncryptCert()
       {
       }

       public ResponseGetEncryptCert(ErrorCode ec, string em = null)
           : base(ec, em)
       {
       }

       public ResponseGetEncryptCert(Response r)
           : base(r)
       {
       }

       public ResponseGetEncryptCert(DataError ex)
           : base(ex)
       {
       }

       public string Data { get; set; }
   }
}
