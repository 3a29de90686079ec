/*
 * Wraps a BouncyCastle digest chosen by object identifier and hashes byte arrays, Base64 text or
 * streams, returning raw bytes or Base64. The OID constructor picks MD5, SHA-1, SHA-256, SHA-384
 * or SHA-512. Every Compute method feeds data into that one digest and finishes with DoFinal,
 * which also resets it, so an instance can hash one value after another but not two at once. ToOid
 * maps plain names to the same OIDs and needs no digest.
 */
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using System;
using System.IO;

namespace Plugin.Util
{
    class Hash
    {
        public static readonly String MD5 = PkcsObjectIdentifiers.MD5.Id;
        public static readonly String SHA1 = OiwObjectIdentifiers.IdSha1.Id;
        public static readonly String SHA256 = NistObjectIdentifiers.IdSha256.Id;
        public static readonly String SHA384 = NistObjectIdentifiers.IdSha384.Id;
        public static readonly String SHA512 = NistObjectIdentifiers.IdSha512.Id;
        /// <summary>
        /// Stays null unless the OID constructor matched one of the five supported identifiers;
        /// Size, Name and every Compute method dereference it.
        /// </summary>
        private readonly IDigest hashAlgorithm;

        public int Size { get { return hashAlgorithm.GetDigestSize(); } }

        public string Name { get { return hashAlgorithm.AlgorithmName; } }

        /// <summary>
        /// Sets no digest, so an instance made this way can only usefully call ToOid; Size, Name
        /// and the Compute methods would throw NullReferenceException.
        /// </summary>
        public Hash() {}

        /// <summary>
        /// OIDs are compared with Equals in order. An OID outside the five leaves hashAlgorithm
        /// null, and a null argument throws NullReferenceException.
        /// </summary>
        public Hash(String hashAlgorithmOid)
        {
            if (hashAlgorithmOid.Equals(MD5))
            {
                hashAlgorithm = new MD5Digest();
            }
            else if (hashAlgorithmOid.Equals(SHA1))
            {
                hashAlgorithm = new Sha1Digest();
            }
            else if (hashAlgorithmOid.Equals(SHA256))
            {
                hashAlgorithm = new Sha256Digest();
            }
            else if (hashAlgorithmOid.Equals(SHA384))
            {
                hashAlgorithm = new Sha384Digest();
            }
            else if (hashAlgorithmOid.Equals(SHA512))
            {
                hashAlgorithm = new Sha512Digest();
            }
        }

        public byte[] Compute(byte[] buffer)
        {
            byte[] result = new byte[hashAlgorithm.GetDigestSize()];
            hashAlgorithm.BlockUpdate(buffer, 0, buffer.Length);
            hashAlgorithm.DoFinal(result, 0);

            return result;
        }

        public String ComputeToBase64(byte[] buffer)
        {
            byte[] hash = Compute(buffer);
            String base64Hash = Convert.ToBase64String(hash);
            return base64Hash;
        }

        public String ComputeToBase64(Stream stream)
        {
            byte[] hash = Compute(stream);
            String base64Hash = Convert.ToBase64String(hash);
            return base64Hash;
        }

        public String ComputeToBase64(String base64)
        {
            byte[] hash = Compute(base64);
            String base64Hash = Convert.ToBase64String(hash);
            return base64Hash;
        }

        /// <summary>
        /// The string is Base64 text: it is decoded first and the decoded bytes are hashed, so
        /// invalid Base64 throws FormatException.
        /// </summary>
        public byte[] Compute(String base64)
        {
            byte[] content = Convert.FromBase64String(base64);
            byte[] hash = Compute(content);
            return hash;
        }

        public byte[] Compute(Stream stream)
        {
            // Reads in 4096-byte chunks. Every read that fills the buffer is fed in whole, and the
            // first shorter read ends the loop and is passed on with its length.
            int bufferSize = 4096;
            byte[] hash = new byte[hashAlgorithm.GetDigestSize()];
            int readSize;
            byte[] buffer = new byte[bufferSize];

            while ((readSize = stream.Read(buffer, 0, buffer.Length)) == buffer.Length)
            {
                ComputeBlock(buffer);
            }
            // Example: a 10000-byte stream gives two full reads, then a read of 1808 bytes that is
            // finished here. An 8192-byte stream ends with a read of 0, so the final block adds
            // nothing before DoFinal.
            hash = ComputeFinalBlock(buffer, readSize);

            return hash;
        }

        /// <summary>
        /// Feeds the whole buffer without finishing, so the caller must end with ComputeFinalBlock
        /// to obtain a result.
        /// </summary>
        public void ComputeBlock(byte[] buffer)
        {
            hashAlgorithm.BlockUpdate(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Only the first len bytes are added, which lets the last partial read reuse the same
        /// buffer while ignoring the stale bytes past len.
        /// </summary>
        public byte[] ComputeFinalBlock(byte[] buffer, int len)
        {
            byte[] result = new byte[hashAlgorithm.GetDigestSize()];
            hashAlgorithm.BlockUpdate(buffer, 0, len);
            hashAlgorithm.DoFinal(result, 0);

            return result;
        }

        /// <summary>
        /// Upper-cases the name and accepts only the plain spellings MD5, SHA1, SHA256, SHA384 and
        /// SHA512. Hyphenated forms such as SHA-256 return null here, unlike
        /// AlgorithmUtil.GetAlgorithmOid.
        /// </summary>
        public String ToOid(string algorithm)
        {
            if (algorithm.ToUpper().Equals("MD5"))
            {
                return PkcsObjectIdentifiers.MD5.Id;
            }
            else if (algorithm.ToUpper().Equals("SHA1"))
            {
                return OiwObjectIdentifiers.IdSha1.Id;
            }
            else if (algorithm.ToUpper().Equals("SHA256"))
            {
                return NistObjectIdentifiers.IdSha256.Id;
            }
            else if (algorithm.ToUpper().Equals("SHA384"))
            {
                return NistObjectIdentifiers.IdSha384.Id;
            }
            else if (algorithm.ToUpper().Equals("SHA512"))
            {
                return NistObjectIdentifiers.IdSha512.Id;
            }
            else
                return null;
        }
    }
}
