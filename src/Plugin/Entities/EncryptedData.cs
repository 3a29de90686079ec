/*
 * Mutable, serializable record of an algorithm, a request code, a verification code, a message and
 * a status flag, with no logic of its own.
 */
using System;

namespace Plugin.Entities
{
    [Serializable]
    public class EncryptedData
    {
        public string Algorithm { get; set; }

        public string RequestCode { get; set; }

        public string VerificationCode { get; set; }

        public string Message { get; set; }

        public bool Status { get; set; }
    }
}
