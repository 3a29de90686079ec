/*
 * Lazily creates one shared object that reads service addresses, proxy settings, a system id and a
 * key-file path from Configuration.xml, then talks to a remote signing service over JSON POST
 * requests. Every request goes through AccessService or AccessServiceDownload, which wrap the
 * payload in an envelope holding the system id and the payload encrypted with the key file, and
 * decrypt the reply. Three public flows sit on top of this: Authentication followed by polling
 * IsDone(requestCode); file Signature followed by polling IsDone(requestCode, signFiles), which
 * also downloads the signed files; and RSA Signature followed by polling IsDoneRsa. Each polling
 * method calls the matching Finish address once the service reports "ok".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using Plugin.Entities;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Plugin.Util;

namespace Plugin
{
    /// <summary>
    /// Holds the values read once by the private constructor and shared by all later calls; callers
    /// reach it only through Instance.
    /// </summary>
    public class ServicesPlugin
    {
        /// <summary>
        /// Sent in every request envelope, and also inside the signature and RSA polling payloads.
        /// </summary>
        private int _systemId;

        /// <summary>
        /// The proxy is applied only when the address, a non-zero port, the user name and the
        /// password are all present; if any one is empty, requests go out without a proxy.
        /// </summary>
        private string _proxyAddress;
        private int _proxyPort;
        private string _proxyPassword;
        private string _proxyUsername;

        /// <summary>
        /// Four addresses for the authentication flow, used in order: algorithm lookup, push,
        /// polling, finish.
        /// </summary>
        private string _urlAuthenticationAlgoritm;
        private string _urlAuthenticationPush;
        private string _urlAuthenticationIsDone;
        private string _urlAuthenticationFinish;

        /// <summary>
        /// Addresses for the file-signature flow; _urlDownload is called once per signed file after
        /// the finish step succeeds.
        /// </summary>
        private string _urlSignatureAlgoritm;
        private string _urlSignaturePush;
        private string _urlSignatureIsDone;
        private string _urlSignatureFinish;
        private string _urlDownload;

        /// <summary>
        /// Address used by GetCertificates to list the certificates held for an identity.
        /// </summary>
        private string _urlGetCertificates;

        /// <summary>
        /// Addresses for the RSA flow, which has no algorithm-lookup step because the caller
        /// supplies the algorithm.
        /// </summary>
        private string _urlRsaPush;
        private string _urlRsaIsDone;
        private string _urlRsaFinish;
        /// <summary>
        /// Path passed to Cryptography for every encryption of an outgoing payload and every
        /// decryption of a reply.
        /// </summary>
        private string keyFile;

        /// <summary>
        /// Filled on the first read of Instance and reused for the life of the process, so the
        /// configuration file is read only once.
        /// </summary>
        private static ServicesPlugin _instance;

        /// <summary>
        /// The enum name is sent as text: Authentication sends "CMS" as signType, and only RSA
        /// leads to a push in the RSA Signature overload.
        /// </summary>
        public enum EnumSignatureType
        {
            CMS,
            AD_RB,
            AD_RT,
            RSA
        }

        /// <summary>
        /// The member name, for example "SHA256", is sent as signAlgorithm in the RSA push.
        /// </summary>
        public enum EnumAlgorithmType
        {
            SHA1,
            SHA256,
            SHA384,
            SHA512
        }

        /// <summary>
        /// Reads every setting once; any missing element makes the object unusable, because
        /// construction throws before Instance can store it.
        /// </summary>
        private ServicesPlugin()
        {
            // The file must sit in the application base directory under exactly this name; if it
            // is absent, Load throws and no instance is created.
            XDocument doc = XDocument.Load(@AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + "Configuration.xml");

            // Each nested Element call throws a NullReferenceException when that element is
            // missing. SingleOrDefault throws when there are two configuration elements, and
            // returns null when there are none, so the later query reads then fail.
            var query = (from config in doc.Descendants("configuration")
                         select new
                         {
                             systemId = config.Element("systemId").Value.Trim(),
                             pathFileKey = config.Element("pathFileKey").Value.Trim(),
                             proxyAddress = config.Element("proxy").Element("proxyAddress").Value.Trim(),
                             proxyPort = config.Element("proxy").Element("proxyPort").Value.Trim(),
                             proxyPassword = config.Element("proxy").Element("proxyPassword").Value.Trim(),
                             proxyUsername = config.Element("proxy").Element("proxyUsername").Value.Trim(),
                             urlAuthenticationAlgoritm = config.Element("services").Element("urlAuthenticationAlgoritm").Value.Trim(),
                             urlAuthenticationPush = config.Element("services").Element("urlAuthenticationPush").Value.Trim(),
                             urlAuthenticationIsDone = config.Element("services").Element("urlAuthenticationIsDone").Value.Trim(),
                             urlAuthenticationFinish = config.Element("services").Element("urlAuthenticationFinish").Value.Trim(),
                             urlSignatureAlgoritm = config.Element("services").Element("urlSignatureAlgoritm").Value.Trim(),
                             urlSignaturePush = config.Element("services").Element("urlSignaturePush").Value.Trim(),
                             urlSignatureIsDone = config.Element("services").Element("urlSignatureIsDone").Value.Trim(),
                             urlSignatureFinish = config.Element("services").Element("urlSignatureFinish").Value.Trim(),
                             urlSignatureDownload = config.Element("services").Element("urlSignatureDownload").Value.Trim(),
                             urlGetCertificates = config.Element("services").Element("urlGetCertificates").Value.Trim(),
                             urlRsaPush = config.Element("services").Element("urlRsaPush").Value.Trim(),
                             urlRsaIsDone = config.Element("services").Element("urlRsaIsDone").Value.Trim(),
                             urlRsaFinish = config.Element("services").Element("urlRsaFinish").Value.Trim()
                         }).SingleOrDefault();

            // AQUI MUDA O ID DO SISTEMA
            _systemId = Convert.ToInt32(query.systemId); 

            // AQUI MUDA O CAMINHO PARA O ARQUIVO DE CHAVE
            keyFile =  query.pathFileKey;

            _proxyAddress = query.proxyAddress;
            // An empty port becomes 0, and AccessService treats a zero port as "no proxy". A
            // non-numeric port makes Convert.ToInt32 throw a FormatException.
            _proxyPort = string.IsNullOrEmpty(query.proxyPort) ? 0 : Convert.ToInt32(query.proxyPort);
            _proxyPassword = query.proxyPassword;
            _proxyUsername = query.proxyUsername;

            _urlAuthenticationAlgoritm = query.urlAuthenticationAlgoritm;
            _urlAuthenticationPush = query.urlAuthenticationPush;
            _urlAuthenticationIsDone = query.urlAuthenticationIsDone;
            _urlAuthenticationFinish = query.urlAuthenticationFinish;

            _urlSignatureAlgoritm = query.urlSignatureAlgoritm;
            _urlSignaturePush = query.urlSignaturePush;
            _urlSignatureIsDone = query.urlSignatureIsDone;
            _urlSignatureFinish = query.urlSignatureFinish;
            _urlDownload = query.urlSignatureDownload;

            _urlGetCertificates = query.urlGetCertificates;

            _urlRsaPush = query.urlRsaPush;
            _urlRsaIsDone = query.urlRsaIsDone;
            _urlRsaFinish = query.urlRsaFinish;
        }

        /// <summary>
        /// Every public flow starts here; the instance is built on the first read and returned
        /// unchanged afterwards.
        /// </summary>
        public static ServicesPlugin Instance
        {
            get
            {
                if (_instance == null) _instance = new ServicesPlugin();

                return _instance;
            }
        }

        /// <summary>
        /// Shared transport for every JSON call. It encrypts the plain JSON, posts the envelope,
        /// reads the reply as UTF-8, and returns the reply's encryptedData field as plain JSON text
        /// for the caller to deserialize.
        /// </summary>
        private string AccessService(string url, string json)
        {
            string result = string.Empty;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);              
                
                // All four proxy values must be set; a port of 0 from an empty configuration value
                // skips the proxy entirely.
                if (!string.IsNullOrEmpty(_proxyAddress) && _proxyPort != 0 && !string.IsNullOrEmpty(_proxyUsername) && !string.IsNullOrEmpty(_proxyPassword))
                {
                    request.Proxy = new WebProxy(_proxyAddress, _proxyPort);
                    request.Proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
                }
                request.Method = "POST";
                request.ContentType = "application/json";
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    // The envelope is built by string concatenation: for example, system id 7
                    // gives {"systemId":"7","encryptedData":"<cipher text>"}, with the id sent as
                    // a quoted string.
                    string data = "{\"systemId\":\"" + _systemId + "\",\"encryptedData\":\"" + Cryptography.Instance.EncryptText(json, keyFile) + "\"}";
                    writer.Write(data);
                    writer.Flush();
                    writer.Close();
                }
                // GetResponse throws a WebException for HTTP error status codes, and that
                // exception passes to the caller through the catch block.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    result = reader.ReadToEnd();
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                jsonResponse dictionaryResult = serializer.Deserialize<jsonResponse>(result);
                
                var resultString = string.Empty;
                // A reply whose encryptedData contains the text "status" anywhere is taken as
                // plain JSON and returned without decryption; any other value is decrypted with
                // the key file.
                if (dictionaryResult.encryptedData.Contains("status"))
                    resultString = dictionaryResult.encryptedData;
                else
                    resultString = Cryptography.Instance.DecryptText(dictionaryResult.encryptedData, keyFile);

                return resultString;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same request envelope as AccessService, but the reply body is not decrypted: its raw
        /// bytes are saved to outputFile.
        /// </summary>
        private void AccessServiceDownload(string url, string json, string outputFile)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);

                // The proxy rule is the same as in AccessService: all four settings are needed, or
                // no proxy is used.
                if (!string.IsNullOrEmpty(_proxyAddress) && _proxyPort != 0 && !string.IsNullOrEmpty(_proxyUsername) && !string.IsNullOrEmpty(_proxyPassword))
                {
                    WebProxy proxy = new WebProxy(_proxyAddress, _proxyPort);
                    proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
                    request.Proxy = proxy;
                }
                request.Method = "POST";
                request.ContentType = "application/json";
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    string data = "{\"systemId\":\"" + _systemId + "\",\"encryptedData\":\"" + Cryptography.Instance.EncryptText(json, keyFile) + "\"}";
                    writer.Write(data);
                    writer.Flush();
                    writer.Close();
                }
                // A failing HTTP status throws here, before outputFile is created, so an earlier
                // file at that path is left untouched.
                WebResponse response = request.GetResponse();
                Stream output = response.GetResponseStream();

                byte[] buffer = new byte[1024];
                // The whole body is collected in memory first, in 1024-byte reads until Read
                // returns 0, so the output file is written only after the response has been read
                // in full.
                using (MemoryStream memoryStream = new MemoryStream())
                {

                    // Read from response and write to memory stream 
                    while (true)
                    {
                        int count = output.Read(buffer, 0, buffer.Length);
                        if (count <= 0) break;
                        memoryStream.Write(buffer, 0, count);

                    }
                    // FileMode.Create replaces any existing file at outputFile. ToArray copies the
                    // buffer twice, once for the bytes and once for the length.
                    FileStream fileStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write);
                    fileStream.Write(memoryStream.ToArray(), 0, memoryStream.ToArray().Length);
                    fileStream.Close();

                    memoryStream.Close();
                    output.Close();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Wraps the cpf in an Identity of type "cpf" and hands it to the Identity overload, so
        /// both overloads behave the same.
        /// </summary>
        [Obsolete("Este método está obsoleto e logo deixará de existir, por favor utilize método sobrecarregado que utiliza o parametro Identity ao invés de cpf. ")]
        public RequestReturn Authentication(string cpf, string requestSourceAppName)
        {
            try
            {
                Entities.Identity identity = new Entities.Identity(cpf, "cpf");
                return Authentication(identity, requestSourceAppName);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Starts an authentication request. It returns the request code and verification code; the
        /// caller then polls IsDone(requestCode) until the result is not null.
        /// </summary>
        public RequestReturn Authentication(Entities.Identity identity, string requestSourceAppName)
        {
            try
            {
                // The service picks the digest algorithm for a CMS request and returns it with a
                // request code and a verification code, which are reused in the push below.
                EncryptedData resultEncrypted =  GetDigestAlgorithm(_urlAuthenticationAlgoritm, EnumSignatureType.CMS.ToString(), identity);

                if (resultEncrypted.Status)
                {
                    // A fresh challenge is hashed with the algorithm the service returned, and
                    // that hash is what the identity holder is asked to sign.
                    object descriptionDictionary = Functions.Instance.CreateHashChallengeJson(Functions.Instance.CreateChallenge(), resultEncrypted.Algorithm);
                    EncryptedData resultPush = Push(_urlAuthenticationPush, resultEncrypted.RequestCode, identity, resultEncrypted.VerificationCode, requestSourceAppName, descriptionDictionary);

                    // Unlike the file Signature flow, a failed push throws here with the service
                    // message rather than being returned to the caller.
                    if (resultPush.Status)
                        return new RequestReturn(resultEncrypted.RequestCode, resultEncrypted.VerificationCode);
                    else throw new Exception(resultPush.Message);
                }
                else throw new Exception(resultEncrypted.Message);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// First step of the authentication and file-signature flows. It sends signType,
        /// identityCode and identityType, and reads back Status, Message, Algorithm, RequestCode
        /// and VerificationCode.
        /// </summary>
        private EncryptedData GetDigestAlgorithm(string url, string type, Entities.Identity identity)
        {
            Dictionary<string, string> resultDictionary = new Dictionary<string, string>();
            JavaScriptSerializer js = new JavaScriptSerializer();
            try
            {
                resultDictionary.Add("signType", type);
                resultDictionary.Add("identityCode", identity.Code);
                resultDictionary.Add("identityType", identity.Type);
                string result = AccessService(url, js.Serialize(resultDictionary));
                return js.Deserialize<EncryptedData>(result);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Used only by the RSA push, where the verification code is made locally instead of coming
        /// from the service.
        /// </summary>
        private string GenerateVerificationCode()
        {
            int randomNumber;
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                byte[] bytes = new byte[4];
                random.GetBytes(bytes);
                // Four random bytes are read as an unsigned integer, then the remainder mod 99998
                // plus 1 gives a value from 1 to 99998; for example, a remainder of 41 gives 42.
                randomNumber = (int)(BitConverter.ToUInt32(bytes, 0) % 99998u) + 1;
            }
            // The "00000" format pads to five digits, so 42 becomes "00042" and 99998 stays
            // "99998".
            string result = randomNumber.ToString("00000");
            return result;
        }

        /// <summary>
        /// Converts the cpf into an Identity of type "cpf" and forwards to the Identity overload of
        /// the file signature.
        /// </summary>
        [Obsolete("Este método está obsoleto e logo deixará de existir, por favor utilize método sobrecarregado que utiliza o parametro Identity ao invés de cpf. ")]
        public EncryptedData Signature(string type, string cpf, string requestSourceAppName, List<SignFile> signFiles)
        {
            try
            {
                Entities.Identity identity = new Entities.Identity(cpf, "cpf");
                return Signature(type, identity, requestSourceAppName, signFiles);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Starts a file-signature request and returns the push result; the caller then polls
        /// IsDone(requestCode, signFiles) with the same file list.
        /// </summary>
        public EncryptedData Signature(string type, Entities.Identity identity, string requestSourceAppName, List<SignFile> signFiles)
        {
            try
            {
                EncryptedData resultEncrypted = GetDigestAlgorithm(_urlSignatureAlgoritm, type, identity);

                EncryptedData resultPush = null;
                if (resultEncrypted.Status)
                {
                    // Each file is hashed with the algorithm the service chose; the resulting list
                    // is sent as hashArray.
                    List<JsonHashFile> jsonHashFiles = Functions.Instance.CreateHashList(signFiles, resultEncrypted.Algorithm);
                    resultPush = Push(_urlSignaturePush, resultEncrypted.RequestCode, identity, resultEncrypted.VerificationCode, requestSourceAppName, jsonHashFiles);

                    // The push reply's codes are replaced by those from the algorithm step, so the
                    // caller always gets the request code that IsDone needs. resultPush.Status is
                    // not checked here and is left for the caller to inspect.
                    resultPush.VerificationCode = resultEncrypted.VerificationCode;
                    resultPush.RequestCode = resultEncrypted.RequestCode;


                    return resultPush;
                }
                else throw new Exception(resultEncrypted.Message);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Push for the authentication and file-signature flows; hashDictionary is either a single
        /// challenge hash object or a list of file hashes, and is serialized as given under
        /// hashArray.
        /// </summary>
        private EncryptedData Push(string url, string requestCode, Entities.Identity identity, string verificationCode, string requestSourceAppName, object hashDictionary)
        {
            Dictionary<string, object> pushDictionary = new Dictionary<string, object>();
            JavaScriptSerializer jsonParser = new JavaScriptSerializer();
            try
            {
                // The request and verification codes come from GetDigestAlgorithm, which ties this
                // push to that earlier request.
                pushDictionary.Add("hashArray", hashDictionary);
                pushDictionary.Add("identityCode", identity.Code);
                pushDictionary.Add("identityType", identity.Type);
                pushDictionary.Add("requestCode", requestCode);
                pushDictionary.Add("verificationCode", verificationCode);
                pushDictionary.Add("requestSourceAppName", requestSourceAppName);

                string result = AccessService(url, jsonParser.Serialize(pushDictionary));

                return jsonParser.Deserialize<EncryptedData>(result);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Polls an authentication request. It returns null while the service reports "waiting",
        /// builds an AuthenticationReturn on "ok", and throws with the service message for any
        /// other status.
        /// </summary>
        public AuthenticationReturn IsDone(string requestCode)
        {
            Dictionary<string, string> isDoneDictionary = new Dictionary<string, string>();
            JavaScriptSerializer jsonParser = new JavaScriptSerializer();
            try
            {
                isDoneDictionary.Add("requestCode", requestCode);
                string result = AccessService(_urlAuthenticationIsDone, jsonParser.Serialize(isDoneDictionary));

                jsonAuthResponse jsonAuthResponse = jsonParser.Deserialize<jsonAuthResponse>(result);

                string requestStatus = jsonAuthResponse.requestStatus;

                // The comparison ignores case, so "OK" and "Ok" also count as finished. A reply
                // with no requestStatus makes ToLower throw.
                if (requestStatus.ToLower().Equals("ok"))
                {
                    // Only the first idArray entry is read, since authentication covers a single
                    // challenge; an empty array throws an index exception.
                    id jsonId = jsonAuthResponse.idArray[0];

                    bool status = Convert.ToBoolean(jsonId.status);

                    if (status)
                    {
                        // The whole decrypted polling reply is sent back unchanged to the finish
                        // address, re-encrypted by AccessService.
                        EncryptedData resultFinish = Finish(_urlAuthenticationFinish, result);

                        if (resultFinish.Status)
                        {
                            // The certificate dates arrive as milliseconds since the Unix epoch,
                            // so each is added to the epoch's tick count; 1000 ms adds 10,000,000
                            // ticks, giving one second past the epoch, in UTC.
                            long epochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

                            DateTime validFrom = new DateTime(epochTicks + (Convert.ToInt64(jsonId.certificate.validoDe) * TimeSpan.TicksPerMillisecond), DateTimeKind.Utc);
                            DateTime validTo = new DateTime(epochTicks + (Convert.ToInt64(jsonId.certificate.validoAte) * TimeSpan.TicksPerMillisecond), DateTimeKind.Utc);
                            DateTime birthDate = new DateTime(epochTicks + (Convert.ToInt64(jsonId.certificate.dataNascimento) * TimeSpan.TicksPerMillisecond), DateTimeKind.Utc);

                            // These flags arrive as text or values that Convert.ToBoolean must
                            // accept, such as "true" or "false"; any other text throws a
                            // FormatException.
                            bool isIcp = Convert.ToBoolean(jsonId.certificate.isIcp);
                            bool isPj = Convert.ToBoolean(jsonId.certificate.isPj);

                            return new AuthenticationReturn(jsonId.certificate.numeroSerie,
                                                            jsonId.certificate.emissor,
                                                            validFrom,
                                                            validTo,
                                                            jsonId.certificate.titular,
                                                            jsonId.certificate.email,
                                                            jsonId.certificate.upn,
                                                            isIcp,
                                                            isPj,
                                                            birthDate,
                                                            jsonId.certificate.cpf,
                                                            jsonId.certificate.pisPasep,
                                                            jsonId.certificate.rg,
                                                            jsonId.certificate.orgaoExpedidor,
                                                            jsonId.certificate.ufExpedidor,
                                                            jsonId.certificate.cei,
                                                            jsonId.certificate.tituloEleitor,
                                                            jsonId.certificate.zonaEleitoral,
                                                            jsonId.certificate.secaoEleitoral,
                                                            jsonId.certificate.municipioEleitoral,
                                                            jsonId.certificate.ufEleitoral,
                                                            jsonId.certificate.responsavelCnpj,
                                                            jsonId.certificate.nomeEmpresarial,
                                                            jsonId.certificate.cnpj);
                        }
                        else
                            throw new Exception(resultFinish.Message);
                    }
                    else
                        throw new Exception(jsonAuthResponse.idArray[0].message);

                }
                else if (requestStatus.ToLower().Equals("waiting"))
                {
                    // Null means the holder has not answered yet, and the caller should poll again
                    // with the same request code.
                    return null;
                }
                else throw new Exception(jsonAuthResponse.message);


            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Polls a file-signature request. It returns false while "waiting", and true after
        /// finishing and downloading; it throws on any other status, on a failed finish, or when a
        /// file reports failure.
        /// </summary>
        public bool IsDone(string requestCode, List<SignFile> signFiles)
        {
            Dictionary<string, string> isDoneDictionary = new Dictionary<string, string>();
            JavaScriptSerializer jsonParser = new JavaScriptSerializer();
            try
            {
                isDoneDictionary.Add("requestCode", requestCode);
                // The signature polling payload carries the system id inside the encrypted JSON as
                // well as in the envelope; the authentication poll does not.
                isDoneDictionary.Add("systemId", _systemId.ToString());
                string result = AccessService(_urlSignatureIsDone, jsonParser.Serialize(isDoneDictionary));

                jsonAuthResponse jsonAuthResponse = jsonParser.Deserialize<jsonAuthResponse>(result);

                string requestStatus = jsonAuthResponse.requestStatus;

                if (requestStatus.ToLower().Equals("ok"))
                {

                    // Finish must succeed before any download is tried, so a failed finish throws
                    // and no output file is written.
                    EncryptedData resultFinish = Finish(_urlSignatureFinish, result);

                    if (resultFinish.Status)
                    {
                        // The polling reply's requestCode and idArray decide which files are
                        // fetched.
                        Download(jsonAuthResponse, signFiles);
                    }
                    else
                        throw new Exception(resultFinish.Message);

                }
                else if (requestStatus.ToLower().Equals("waiting"))
                {
                    // Nothing has been downloaded yet; the caller should call again with the same
                    // file list.
                    return false;
                }
                else throw new Exception(jsonAuthResponse.message);

                // Reached only on "ok" after a successful finish and download, because every other
                // branch returns or throws first.
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Shared final step for all three flows: it posts the last polling reply back, encrypted,
        /// and reads back a Status and Message.
        /// </summary>
        private EncryptedData Finish(string url, string response)
        {
            JavaScriptSerializer jsonParser = new JavaScriptSerializer();
            try
            {
                // The response text is treated as the JSON payload itself, so AccessService
                // encrypts it like any other request.
                string result = AccessService(url, response);

                return jsonParser.Deserialize<EncryptedData>(result);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Downloads each signed file listed in the reply and saves it to the OutputFile of the
        /// matching SignFile.
        /// </summary>
        private void Download(jsonAuthResponse jsonAuthResponse, List<SignFile> signFiles)
        {
            JavaScriptSerializer jsonParser = new JavaScriptSerializer();
            try
            {
                for (int i = 0; i < jsonAuthResponse.idArray.Length; i++)
                {
                    // Entries are matched by position: the i-th idArray entry belongs to the
                    // SignFile whose Id is i + 1, so with two files the entries map to Ids 1 and
                    // 2.
                    int id = (i + 1);
                    Boolean status = Convert.ToBoolean(jsonAuthResponse.idArray[i].status);
                    var message = jsonAuthResponse.idArray[i].message;
                    if (status)
                    {
                        // SingleOrDefault throws if two SignFiles share an Id. An entry with no
                        // matching Id is skipped without a download.
                        SignFile signFile = signFiles.Where(s => s.Id.Equals(id)).SingleOrDefault();
                        if (signFile != null)
                        {
                            Dictionary<string, string> dictionaryDownload = new Dictionary<string, string>();
                            dictionaryDownload.Add("requestCode", jsonAuthResponse.requestCode);
                            dictionaryDownload.Add("id", id.ToString());

                           
                            // Each file is fetched in its own request identified by requestCode
                            // and the 1-based id, and written straight to disk.
                            AccessServiceDownload(_urlDownload, jsonParser.Serialize(dictionaryDownload), signFile.OutputFile);
                        }
                    }
                    else
                    {
                        // The first failed entry stops the loop; files for earlier entries have
                        // already been written and stay on disk.
                        throw new Exception("Erro ao recuperar item [" + id + "]: " + message);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Builds an Identity of type "cpf" from the cpf and returns the result of the Identity
        /// overload.
        /// </summary>
        [Obsolete("Este método está obsoleto e logo deixará de existir, por favor utilize método sobrecarregado que utiliza o parametro Identity ao invés de cpf. ")]
        public List<Base64CertificateReturn> GetCertificates(string cpf)
        {
            try
            {
                Entities.Identity identity = new Entities.Identity(cpf, "cpf");
                return GetCertificates(identity);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Lists the identity's certificates with each serial number only once, newest issue date
        /// first.
        /// </summary>
        public List<Base64CertificateReturn> GetCertificates(Entities.Identity identity)
        {
            Dictionary<string, object> resultDictionary = new Dictionary<string, object>();

            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            List<Base64CertificateReturn> listResult;

            try
            {
                resultDictionary.Add("identityCode", identity.Code);
                resultDictionary.Add("identityType", identity.Type);
                string result = AccessService(_urlGetCertificates, jsonSerializer.Serialize(resultDictionary));
                jsonBase64Certificate jsonCertificate = jsonSerializer.Deserialize<jsonBase64Certificate>(result);

                listResult = new List<Base64CertificateReturn>();
                foreach (certificados cert in jsonCertificate.certificados)
                {
                    // When the service returns the same serial number more than once, only the
                    // first occurrence is kept; later duplicates are dropped.
                    bool hasAny = listResult.Where(c => c.NumeroSerie == cert.numeroSerie).Count() > 0;
                    if (!hasAny)
                    {
                        listResult.Add(new Base64CertificateReturn(cert.numeroSerie,
                                                                   cert.emissor,
                                                                   cert.cpf,
                                                                   cert.cdDispositivo,
                                                                   cert.base64,
                                                                   cert.dataEmissao,
                                                                   cert.dataExpiracao,
                                                                   cert.nomeDispositivo));
                    }
                }

                // Sorting converts DataEmissao with Convert.ToDateTime, so a value that fails to
                // convert throws and no list is returned.
                List<Base64CertificateReturn> sortedList = listResult.OrderByDescending(i => Convert.ToDateTime(i.DataEmissao)).ToList();

                return sortedList;

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Turns the cpf into an Identity of type "cpf" and forwards every other argument unchanged
        /// to the Identity overload.
        /// </summary>
        [Obsolete("Este método está obsoleto e logo deixará de existir, por favor utilize método sobrecarregado que utiliza o parametro Identity ao invés de cpf. ")]
        public EncryptedData Signature(EnumSignatureType signType, EnumAlgorithmType algorithm, string cpf, string serialNumber, string issuer, bool isComputedHash, string requestSourceAppName, List<ContentRsa> signContents)
        {
            try
            {
                Entities.Identity identity = new Entities.Identity(cpf, "cpf");
                return Signature(signType, algorithm, identity, serialNumber, issuer, isComputedHash, requestSourceAppName, signContents);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Starts an RSA signature over caller-supplied contents; the caller then polls IsDoneRsa
        /// with the RequestCode of the result.
        /// </summary>
        public EncryptedData Signature(EnumSignatureType signType, EnumAlgorithmType algorithm, Entities.Identity identity, string serialNumber, string issuer, bool isComputedHash, string requestSourceAppName, List<ContentRsa> signContents)
        {
            try
            {
                // Only RSA is handled here; CMS, AD_RB and AD_RT lead to no request at all.
                if (signType.Equals(EnumSignatureType.RSA))
                {
                    // isComputedHash is passed on so that Functions can treat the contents either
                    // as data still to hash or as hashes already made.
                    List<JsonContentRsa> jsonContentRsa = Functions.Instance.CreateContentRsaList(signContents, algorithm, isComputedHash);

                    return Push(identity, serialNumber, issuer, algorithm, isComputedHash, requestSourceAppName, jsonContentRsa);
                }
                // A null result means no request was sent because the type was not RSA, rather
                // than a service failure.
                return null;
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// RSA push: it names the signer either by certificate or by identity, and generates its
        /// own verification code.
        /// </summary>
        private EncryptedData Push(Entities.Identity identity, string serialNumber, string issuer, EnumAlgorithmType algorithm, bool isComputedHash, string requestSourceAppName, object contentDictionary)
        {
            Dictionary<string, object> pushDictionary = new Dictionary<string, object>();
            JavaScriptSerializer jsonParser = new JavaScriptSerializer();
            try
            {
                pushDictionary.Add("hashArray", contentDictionary);
                // A serial number selects a specific certificate together with its issuer;
                // identity is then not used, and issuer is sent even if it is null.
                if (serialNumber != null)
                {
                    pushDictionary.Add("signerSerialNumber", serialNumber);
                    pushDictionary.Add("signerIssuer", issuer);
                }
                else
                {
                    // Dots and dashes are stripped and the ends trimmed, so a code such as "1.2-3"
                    // is sent as "123".
                    pushDictionary.Add("signerIdentityCode", identity.Code.Replace(".", "").Replace("-", "").Trim());
                    pushDictionary.Add("signerIdentityType", identity.Type);
                }
                pushDictionary.Add("signAlgorithm", algorithm.ToString());
                pushDictionary.Add("requestSourceAppName", requestSourceAppName);

                // The verification code is created here instead of by the service, and is sent in
                // the push.
                string generatedVerificationCode = GenerateVerificationCode();
                pushDictionary.Add("verificationCode", generatedVerificationCode);

                string result = AccessService(_urlRsaPush, jsonParser.Serialize(pushDictionary));

                EncryptedData resultDeserialized = jsonParser.Deserialize<EncryptedData>(result);

                // The generated code is copied onto the result so the caller can show it, because
                // it is not read from the service reply.
                resultDeserialized.VerificationCode = generatedVerificationCode;

                return resultDeserialized;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Polls an RSA request and returns the decrypted reply in both the "waiting" and "ok"
        /// cases, so the caller must check RequestStatus to tell them apart. Other statuses throw.
        /// </summary>
        public RsaRequestReturn IsDoneRsa(string requestCode)
        {
            Dictionary<string, string> isDoneDictionary = new Dictionary<string, string>();
            JavaScriptSerializer jsonParser = new JavaScriptSerializer();
            try
            {
                isDoneDictionary.Add("requestCode", requestCode);
                isDoneDictionary.Add("systemId", _systemId.ToString());
                string result = AccessService(_urlRsaIsDone, jsonParser.Serialize(isDoneDictionary));

                RsaRequestReturn rsaReturn = jsonParser.Deserialize<RsaRequestReturn>(result);

                string requestStatus = rsaReturn.RequestStatus;

                // On "ok" the finish call must succeed; otherwise its message is thrown and the
                // reply is not returned.
                if (requestStatus.ToLower().Equals("ok"))
                {

                    EncryptedData resultFinish = Finish(_urlRsaFinish, result);

                    if (!resultFinish.Status)
                        throw new Exception(resultFinish.Message);

                }
                else if (requestStatus.ToLower().Equals("waiting"))
                {
                    // While waiting, the reply is returned as-is without calling finish.
                    return rsaReturn;
                }
                else throw new Exception(rsaReturn.Message);

                // Reached only after a successful finish on "ok"; the returned object is the reply
                // read before the finish call.
                return rsaReturn;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
