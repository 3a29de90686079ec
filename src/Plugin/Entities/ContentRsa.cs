/*
 * Mutable, serializable item pairing an Id with either Content, which CreateContentRsaList reads
 * as Base64, or a precomputed Hash.
 */
using System;

namespace Plugin.Entities
{
    [Serializable]
    public class ContentRsa
    {
        public int Id { get; set; }

        public string Hash { get; set; }

        public string Content { get; set; }

        public string ContentBase64 { get; set; }

        public string Signature { get; set; }
    }
}
