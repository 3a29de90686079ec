/*
 * Encrypts and decrypts text as CMS enveloped data with an RSA key pair read from a PEM file,
 * through a lazily created single instance. EncryptText wraps the UTF-8 bytes for a key-transport
 * recipient using the file's public key and AES-256-CBC, then returns Base64 of the encoded
 * structure. DecryptText reverses this with the private key. Each call reads the key file again,
 * and both keys come from one PEM object, so the file must hold a full key pair.
 */
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Plugin.Util
{
    class Cryptography
    {
        private static Cryptography instance;

        private Cryptography() {}

        public static Cryptography Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Cryptography();
                }
                return instance;
            }
        }

        /// <summary>
        /// Casts whatever the PEM reader returns to a key pair, so a file holding only a public key
        /// or a certificate fails with InvalidCastException.
        /// </summary>
        private AsymmetricCipherKeyPair KeyPair(string keyFile)
        {
            try
            {
                var stream = new FileStream(keyFile, FileMode.Open, FileAccess.Read);
                var pr = new PemReader(new StreamReader(stream));
                return (AsymmetricCipherKeyPair)pr.ReadObject();
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        public string EncryptText(string textToEncrypt, string keyFile)
        {
            try
            {
                // The recipient is identified by the UTF-8 bytes of the fixed text keyId rather
                // than by a certificate's issuer and serial number.
                var keyId = Encoding.UTF8.GetBytes("keyId");
                var dataToEncrypt = Encoding.UTF8.GetBytes(textToEncrypt);
                var envelopedData = new CmsProcessableByteArray(dataToEncrypt);
                var dataGenerator = new CmsEnvelopedDataGenerator();
                dataGenerator.AddKeyTransRecipient(KeyPair(keyFile).Public, keyId);
                var cmsEnvelopedData = dataGenerator.Generate(envelopedData, CmsEnvelopedGenerator.Aes256Cbc);

                return Convert.ToBase64String(cmsEnvelopedData.GetEncoded());
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        public string DecryptText(string encryptedString, string keyFile)
        {
            try
            {
                byte[] bytesToDecrypt = Convert.FromBase64String(encryptedString);
                var privateKeyParams = KeyPair(keyFile).Private;
                var result = "";

                CmsEnvelopedDataParser envelopedData = new CmsEnvelopedDataParser(bytesToDecrypt);

                RecipientInformationStore recipients = envelopedData.GetRecipientInfos();

                System.Collections.ICollection c = recipients.GetRecipients();

                // Each recipient's content is decrypted with the same private key and overwrites
                // result, so the text from the last recipient is returned; with no recipients the
                // method returns an empty string.
                foreach (RecipientInformation recipient in c)
                {
                    byte[] recoveredContent = recipient.GetContent(privateKeyParams);
                    result = Encoding.UTF8.GetString(recoveredContent);
                }


                return result;
            }
            catch (Exception error)
            {
                throw error;
            }
        }
    }
}
