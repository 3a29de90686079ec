/*
 * Internal item that CreateContentRsaList fills with an id, a Base64 hash, and the content or an
 * empty string.
 */
using System;

namespace Plugin.Entities
{
    [Serializable]
    class JsonContentRsa
    {
        public int id { get; set; }
        public string hash { get; set; }
        public string content { get; set; }
    }
}
