/*
 * Defines the error codes exchanged with the server and the exceptions that carry them. ErrorCode
 * values are written and read by name through StringEnumConverter on Response. ErrorMessage maps
 * each code to a Ukrainian text, used by Response and DataError whenever no explicit message is
 * given. DataErrorInternal and CryptographyErrorInternal carry no ErrorCode. The cryptography
 * variant stores the library's integer result instead and can extract a secondary code from it.
 */
using System;
using System.Runtime.Serialization;

namespace SmartIdClient
{
    /// <summary>
    /// Members travel as their names on the wire, so renaming one changes the protocol. Ok is value
    /// 0, the default for any unset field.
    /// </summary>
    internal enum ErrorCode
    {
        Ok,
        RequestProcessing,
        CrytographyError,
        RequestNotFound,
        DataValidationError,
        InvalidQueryParameter,
        AccessNotGranted,
        CertificateNotFound,
        PkivateKeyNotFound,
        InvalidPrivateKeyPassword
    }

    internal static class ErrorHelper
    {
        /// <summary>
        /// Any value outside the named members falls to the discard arm and returns null.
        /// </summary>
        public static string ErrorMessage(this ErrorCode code)
        {
            string ret =
                code switch
                {
                    ErrorCode.Ok => "Ok",
                    ErrorCode.RequestProcessing => "Триває опрацювання запиту",
                    ErrorCode.CrytographyError => "Помилка криптографічних функцій",
                    ErrorCode.RequestNotFound => "Запит не зареєстрований",
                    ErrorCode.DataValidationError => "Помилка валідації даних",
                    ErrorCode.InvalidQueryParameter => "Некоректний параметр запиту",
                    ErrorCode.AccessNotGranted => "Відсутній доступ",
                    ErrorCode.CertificateNotFound => "Сертифікат не зареєстрований",
                    ErrorCode.PkivateKeyNotFound => "Приватний ключ не зареєстрований",
                    ErrorCode.InvalidPrivateKeyPassword => "Некоректний пароль приватного ключа",
                    _ => null
                };
            return ret;
        }
    }

    [Serializable]
    internal class DataError : Exception
    {
        /// <summary>
        /// The exception message comes from ErrorMessage, so it matches the text Response uses for
        /// the same code.
        /// </summary>
        public DataError(ErrorCode code)
            : base(code.ErrorMessage())
        {
            Code = code;
        }

        public DataError(ErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public DataError(ErrorCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        protected DataError(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        public ErrorCode Code { get; }
    }

    [Serializable]
    internal class DataErrorInternal : Exception
    {
        public DataErrorInternal(string message)
            : base(message)
        {
        }

        public DataErrorInternal(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataErrorInternal(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }
    }

    [Serializable]
    internal class CryptographyErrorInternal : DataErrorInternal
    {
        public CryptographyErrorInternal(int result, string message)
            : base(message)
        {
            CryptResult = result;
        }

        public CryptographyErrorInternal(int result, string message, Exception innerException)
            : base(message, innerException)
        {
            CryptResult = result;
        }

        protected CryptographyErrorInternal(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        public int CryptResult { get; }

        /// <summary>
        /// Computed on each read from CryptResult, using the rule in GetP11Result.
        /// </summary>
        public int P11Result => GetP11Result(CryptResult);

        public static int GetP11Result(int code)
        {
            // If bit 0x00010000 is set, the result is the code with that bit cleared; otherwise it
            // is 0. For example, 0x00010005 gives 0x5 and 0x00000005 gives 0.
            return 0 != (code & 0x00010000) ? code & ~0x00010000 : 0;
        }
    }
}
