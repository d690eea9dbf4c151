/*
 * Defines the JSON shapes for the GenerateKeys command. The request sets its Command during
 * serialization and carries two UaRequestInfo blocks, a signing scheme and a password. The
 * response returns a RequestId for the later GenerateKeysResult call. UaRequestInfo and
 * UaSubjectInfo are plain property bags that the serializer writes by property name.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SmartIdClient
{
  internal enum TenSigningScheme
  {
      DSTU4145_PB9
  }

  /// <summary>
  /// This enum and the two below have no members, so the properties that use them hold 0.
  /// StringEnumConverter writes that as a number because no name exists.
  /// </summary>
  internal enum TenPublicKeyAlgorithm
  {
  }

  internal enum TenKeyUsage
  {
  }

  internal enum TenExtKeyUsage
  {
  }

  [Serializable]
  internal class RequestGenerateKeys : Request
  {
      /// <summary>
      /// Newtonsoft calls this before writing the object, so callers never set Command themselves.
      /// </summary>
      [OnSerializing]
      internal void OnSerializingMethod(StreamingContext context)
      {
          Command = Commands.GenerateKeys;
      }

      public UaRequestInfo Request1 { get; set; }

      public UaRequestInfo Request2 { get; set; }

      /// <summary>
      /// Populate fills a missing ParamsId from the DefaultValue string when reading. With one
      /// member, that name and the enum's zero value are the same thing.
      /// </summary>
      [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
      [DefaultValue("DSTU4145_PB9")]
      [JsonConverter(typeof(StringEnumConverter))]
      public TenSigningScheme ParamsId { get; set; }

      public string Password { get; set; }
  }

  [Serializable]
  internal class ResponseGenerateKeys : Response
  {
      public ResponseGenerateKeys()
      {
      }

      public ResponseGenerateKeys(ErrorCode ec, string em = null)
          : base(ec, em)
      {
      }

      public ResponseGenerateKeys(Response r)
          : base(r)
      {
      }

      public ResponseGenerateKeys(DataError ex)
          : base(ex)
      {
      }

      /// <summary>
      /// Identifies the pending key generation; the GenerateKeysResult request sends it back.
      /// </summary>
      public long RequestId { get; set; }
  }

  [Serializable]
  internal class UaRequestInfo
  {
      public UaSubjectInfo Subject { get; set; }

      public string KeyIdentifier { get; set; } // Может отсутствовать

      [JsonConverter(typeof(StringEnumConverter))]
      public TenPublicKeyAlgorithm PkAlg { get; set; }

      public string PkAlgOid { get; set; }

      public string SubjectKeyIdentifier { get; set; } // Может отсутствовать
      public bool IsQualified { get; set; } // true - квалифицированный, false - внутренний

      public bool HasLimitValue { get; set; } // false - не ограничивается

      /// <summary>
      /// When CurrencyCode is absent from incoming JSON, deserialization fills in "UAH".
      /// </summary>
      [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
      [DefaultValue("UAH")]
      public string CurrencyCode { get; set; }

      public int Amount { get; set; }

      public int Exponent { get; set; }

      [JsonConverter(typeof(StringEnumConverter))]
      public TenKeyUsage KeyUsage { get; set; }

      [JsonConverter(typeof(StringEnumConverter))]
      public TenExtKeyUsage ExtKeyUsage { get; set; }

      public bool BasicConstraints { get; set; } // true - 2 bit; false - 0 bit

      public bool IsKeyInDevice { get; set; } // true - в устройстве false - не в устройстве

      public string[] ExtKeyUsageExt {get; set;}
  }

  [Serializable]
  internal class UaSubjectInfo
  {
      // Дополнительная информация о владельце
      public string Edrpou { get; set; }
      public string Drfo { get; set; }

      //CN
      public string Name { get; set; }

      public string Email { get; set; }
      public string Title { get; set; }
      public string PostalCode { get; set; }
      public string Obl { get; set; }
      public string Rayon { get; set; }
      public string Address { get; set; }
      public string Tel { get; set; }

      // Дополнительная информация о владельце
      public string Qualifier { get; set; }
      public string Surname { get; set; }
      public string GivenName { get; set; }
      public string SerialNumber { get; set; }
      public string OrganizationName { get; set; }

      //OU
      public string OrganizationalUnitName { get; set; }
      public string Eddru { get; set; }
  }
}
