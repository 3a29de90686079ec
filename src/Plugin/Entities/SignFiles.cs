/*
 * Mutable, serializable pairing of an Id with input and output paths. CreateHashList hashes the
 * InputFile and reports the hash under the same Id.
 */
using System;

namespace Plugin.Entities
{
    [Serializable]
    public class SignFile
    {
        public int Id { get; set; }

        public string InputFile { get; set; }

        public string OutputFile { get; set; }
    }
}
