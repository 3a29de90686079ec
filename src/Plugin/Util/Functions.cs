/*
 * Prepares values for signing requests through a lazily created single instance. It offers a
 * minimal JSON-object parser, a random Base64 challenge, and builders that hash a challenge, files
 * or content items into id-and-hash entries. Algorithm names reach Hash in two ways:
 * CreateHashChallengeJson and CreateHashList convert them with AlgorithmUtil.GetAlgorithmOid,
 * while CreateContentRsaList converts an enum name with Hash.ToOid. Each builder makes a new Hash
 * for every value, because a Hash instance accumulates input until its final step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static Plugin.ServicesPlugin;
using Plugin.Entities; 

namespace Plugin.Util
{
    class Functions
    {
        private static Functions instance;

        private Functions() {}

        public static Functions Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Functions();
                }
                return instance;
            }
        }

        public Dictionary<string, string> JsonDictionary(string json)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            try
            {
                // Removes every brace, including any inside values, so a nested object is
                // flattened into the outer list rather than parsed.
                var values_array = json.Replace("{", "").Replace("}", "");
                // Splits only on commas followed by an even number of quotes up to the end, which
                // are the commas outside quoted strings. Example: "a":"1","b":"x,y" splits into
                // "a":"1" and "b":"x,y", because the comma inside x,y has a single quote after it.
                var array_itens = Regex.Split(values_array, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

                for (int i = 0; i < array_itens.Count(); i++)
                {
                    // Drops all quotes and splits at the first colon only, so b:x,y gives key b
                    // and value x,y, and a value may contain colons. An item without a colon,
                    // which includes empty input, has no second element and throws
                    // IndexOutOfRangeException; a repeated key makes Add throw ArgumentException.
                    var value_details = array_itens[i].Replace("\"", "").Split(new[] { ':' }, 2);
                    values.Add(value_details[0], value_details[1]);
                }
                return values;

            }catch(Exception error)
            {
                throw error;
            }
        }

        public string CreateChallenge()
        {
            // Twenty random bytes encode to a 28-character Base64 string that ends in one padding
            // character.
            byte[] n = new byte[20];

            try
            {
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                {
                    rng.GetBytes(n);
                }

                return Convert.ToBase64String(n);


            }
            catch (Exception error)
            {
                throw error;
            }
        }

        public object CreateHashChallengeJson(string challenge, string algorithm)
        {
            try
            {
                // The challenge is hashed as the bytes StreamWriter writes, which are UTF-8 by
                // default, not as decoded Base64.
                using (Stream s = GenerateStreamFromString(challenge))
                {
                    // Of the names AlgorithmUtil accepts, only the SHA-1 and SHA-256 spellings
                    // give an OID that the Hash constructor recognises; any other name, such as
                    // RSA, leaves that Hash without a digest.
                    var hashAlgorithm = AlgorithmUtil.Instance.GetAlgorithmOid(algorithm);
                    var base64Hash = new Hash(hashAlgorithm).ComputeToBase64(s);

                    var cont = new
                    {
                        id = "1",
                        hash = base64Hash
                    };

                    // Returns an array holding one anonymous object whose id is the string "1", so
                    // it serializes as a JSON array with one entry.
                    return new[] { cont };
                }
                    
            }
            catch (Exception error)
            {
                throw error;
            }

        }

        private Stream GenerateStreamFromString(string s)
        {
            try
            {
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                // Rewinds the stream so reading starts at the first written byte rather than at
                // the end.
                stream.Position = 0;
                return stream;
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        public List<JsonHashFile> CreateHashList(List<SignFile> signFiles, string algorithm)
        {
            var list = new List<JsonHashFile>();
            try
            {
                FileStream fileStream;
                JsonHashFile jfile;

                // The OID is looked up once and shared by all files, but each file gets its own
                // Hash so no digest state carries from one file to the next.
                var hashAlgorithm = AlgorithmUtil.Instance.GetAlgorithmOid(algorithm);

                foreach (var file in signFiles)
                {
                    // Each file is opened read-only with FileShare.Read, so other readers may keep
                    // it open while it is hashed; entries follow the order of signFiles.
                    fileStream = new FileStream(file.InputFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var base64Hash = new Hash(hashAlgorithm).ComputeToBase64(fileStream);

                    jfile = new JsonHashFile();
                    jfile.id = file.Id;
                    jfile.hash = base64Hash;

                    list.Add(jfile);

                    fileStream.Close();
                }
                return list;
            }
            catch (Exception error)
            {
                throw error;
            }
            
        }

        public List<JsonContentRsa> CreateContentRsaList(List<ContentRsa> contentList, EnumAlgorithmType algorithm, bool isHashComputed)
        {
            var list = new List<JsonContentRsa>();
            JsonContentRsa jfile;
            string hashAlgorithm;
            string base64Content = null;

            try
            {
                // Hash.ToOid returns null for any enum name other than MD5, SHA1, SHA256, SHA384
                // or SHA512, and that null becomes an exception naming the algorithm.
                hashAlgorithm = new Hash().ToOid(algorithm.ToString());

                if(hashAlgorithm == null)
                {
                    throw new Exception("Algoritmo " + algorithm.ToString() + " inválido!");
                }

                foreach (var file in contentList)
                {
                    jfile = new JsonContentRsa();
                    jfile.id = file.Id;
                    string base64Hash = null;

                    // When the hash is not yet known, Content must be Base64: it is decoded, the
                    // decoded bytes are hashed, and the content is sent along with its hash.
                    if (!isHashComputed)
                    {
                        base64Content = file.Content;
                        base64Hash = new Hash(hashAlgorithm).ComputeToBase64(base64Content);

                        jfile.hash = base64Hash;
                        jfile.content = base64Content;
                    }
                    else
                    {
                        // With a precomputed hash, the item's Hash is passed through as given and
                        // the content is sent as an empty string.
                        jfile.hash = file.Hash;
                        jfile.content = "";
                    }
                    

                    list.Add(jfile);
                }
                    
                return list;
            }
            catch (Exception error)
            {
                throw error;
            }

        }
    }

}
