/*
 * Settable result of a request: its codes, status and message, plus IdArray, a list of ContentRsa
 * items that stays null until assigned.
 */
using System.Collections.Generic;

namespace Plugin.Entities
{
    public class RsaRequestReturn
    {
        public string RequestCode { get; set; }

        public string VerificationCode { get; set; }

        public string RequestStatus { get; set; }

        public string Message { get; set; }

        public List<ContentRsa> IdArray { get; set; }
    }
}
