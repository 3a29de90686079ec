/*
 * Translates between algorithm object identifiers and names through five fixed lookup tables. The
 * tables are filled once in the private constructor and reached through a lazily created single
 * instance. Signature OIDs map to their hash OID and to the RSA encryption OID, hash OIDs map back
 * to signature OIDs, and two further tables convert OIDs to display names and upper-case names to
 * OIDs. Every lookup uses the Dictionary indexer, so an unknown key throws KeyNotFoundException
 * instead of returning null. Functions calls GetAlgorithmOid to turn a caller's algorithm name
 * into the OID that Hash accepts.
 */
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using static Plugin.ServicesPlugin;
using System;
using System.Collections.Generic;

namespace Plugin.Util
{
    class AlgorithmUtil
    {
        private static AlgorithmUtil instance;

        /// <summary>
        /// Builds the instance on first access and returns that same object afterwards, so the
        /// tables are filled once.
        /// </summary>
        public static AlgorithmUtil Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new AlgorithmUtil();
                }
                return instance;
            }
        }

        /// <summary>
        /// signXhash and hashXsign are inverse maps over the same two pairs, SHA-1 with RSA and
        /// SHA-256 with RSA. signXencrypt sends both of those signature OIDs to plain RSA
        /// encryption.
        /// </summary>
        private Dictionary<string, string> signXhash = new Dictionary<string, string>();
        private Dictionary<string, string> signXencrypt = new Dictionary<string, string>();
        private Dictionary<string, string> hashXsign = new Dictionary<string, string>();
        /// <summary>
        /// oidXname gives mixed-case display names, while nameXoid is keyed by upper-case names and
        /// also accepts hyphenated spellings. The two are therefore not exact inverses:
        /// GetAlgorithmName returns SHA256, yet both SHA256 and SHA-256 lead back to that one OID.
        /// </summary>
        private Dictionary<string, string> oidXname = new Dictionary<string, string>();
        private Dictionary<string, string> nameXoid = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key, so each table may list a key
        /// once, although several names can point to the same OID.
        /// </summary>
        private AlgorithmUtil()
        {
            signXhash.Add(PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id, OiwObjectIdentifiers.IdSha1.Id);
            signXhash.Add(PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id, Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256.Id);

            signXencrypt.Add(PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id, PkcsObjectIdentifiers.RsaEncryption.Id);
            signXencrypt.Add(PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id, PkcsObjectIdentifiers.RsaEncryption.Id);

            hashXsign.Add(OiwObjectIdentifiers.IdSha1.Id, PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id);
            hashXsign.Add(Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256.Id, PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id);

            oidXname.Add(OiwObjectIdentifiers.IdSha1.Id, "SHA1");
            oidXname.Add(Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256.Id, "SHA256");
            oidXname.Add(PkcsObjectIdentifiers.RsaEncryption.Id, "RSA");
            oidXname.Add(PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id, "SHA1withRSA");
            oidXname.Add(PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id, "SHA256withRSA");
            oidXname.Add(CmsEnvelopedGenerator.Aes128Cbc, "Aes128Cbc");
            oidXname.Add(CmsEnvelopedGenerator.Aes192Cbc, "Aes192Cbc");
            oidXname.Add(CmsEnvelopedGenerator.Aes256Cbc, "Aes256Cbc");
            oidXname.Add(CmsEnvelopedGenerator.DesEde3Cbc, "DesEde3Cbc");
            oidXname.Add("1.3.6.1.4.1.188.7.1.1.2", "IdeaCbc");
            oidXname.Add(CmsEnvelopedGenerator.RC2Cbc, "RC2Cbc");

            // Keys are upper case because GetAlgorithmOid upper-cases its argument before the
            // lookup; a key with any lower-case letter could never be found.
            nameXoid.Add("SHA1", OiwObjectIdentifiers.IdSha1.Id);
            nameXoid.Add("SHA-1", OiwObjectIdentifiers.IdSha1.Id);
            nameXoid.Add("SHA256", Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256.Id);
            nameXoid.Add("SHA-256", Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256.Id);
            nameXoid.Add("RSA", PkcsObjectIdentifiers.RsaEncryption.Id);
            nameXoid.Add("SHA1WITHRSA", PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id);
            nameXoid.Add("SHA256WITHRSA", PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id);
            nameXoid.Add("SHA-1WITHRSA", PkcsObjectIdentifiers.Sha1WithRsaEncryption.Id);
            nameXoid.Add("SHA-256WITHRSA", PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id);
            nameXoid.Add("AES128CBC", CmsEnvelopedGenerator.Aes128Cbc);
            nameXoid.Add("AES192CBC", CmsEnvelopedGenerator.Aes192Cbc);
            nameXoid.Add("AES256CBC", CmsEnvelopedGenerator.Aes256Cbc);
            nameXoid.Add("DESEDE3CBC", CmsEnvelopedGenerator.DesEde3Cbc);
            nameXoid.Add("IDEACBC", "1.3.6.1.4.1.188.7.1.1.2");
            nameXoid.Add("RC2CBC", CmsEnvelopedGenerator.RC2Cbc);
        }

        public string GetHashAlgOid(string signatureAlgOid)
        {
            // Accepts only the two signature OIDs registered above; any other value, including a
            // hash OID, throws KeyNotFoundException.
            return signXhash[signatureAlgOid];
        }

        public string GetSignatureAlgOid(string hashAlgOid)
        {
            return hashXsign[hashAlgOid];
        }

        public string GetEncryptionAlgOid(string signatureAlgOid)
        {
            return signXencrypt[signatureAlgOid];
        }

        public string GetAlgorithmName(string oid)
        {
            return oidXname[oid];
        }

        public string GetAlgorithmOid(string name)
        {
            // Example: "sha-256withRsa" becomes "SHA-256WITHRSA" and yields the SHA-256 with RSA
            // signature OID. A null name throws NullReferenceException at ToUpper, before any
            // lookup.
            return nameXoid[name.ToUpper()];
        }
    }
}
