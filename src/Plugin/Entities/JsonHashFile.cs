/*
 * Internal item that CreateHashList fills with a file's Id and the Base64 hash of that file's
 * bytes.
 */
using System;

namespace Plugin.Entities
{
    [Serializable]
    class JsonHashFile
    {
        public int id { get; set; }
        public string hash { get; set; }
    }
}
