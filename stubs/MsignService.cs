// Stand-in for the MSIGN mobile signature service, which (with the holder's phone, where each request is
// confirmed) can't be had here. It answers on this machine the calls that ServicesPlugin makes, as
// ../shared/msign-service.md describes them: requests are kept in memory, each holder gets a key pair and a
// self-signed certificate on first sight, the first IsDone poll of a request answers "waiting" and the
// polls after it "ok", and every hash is signed for real with the holder's key (RSA PKCS#1 v1.5).
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MsignService
{
    class Holder
    {
        public string Code;
        public AsymmetricCipherKeyPair Keys;
        public X509Certificate Certificate;
    }

    class Request
    {
        public string Kind;
        public Holder Holder;
        public string Algorithm = "SHA256";
        public string VerificationCode;
        public List<Dictionary<string, object>> Hashes = new List<Dictionary<string, object>>();
        public int Polls;
    }

    public class Server
    {
        private static readonly Dictionary<string, string> digestOids = new Dictionary<string, string>
        {
            { "SHA1", OiwObjectIdentifiers.IdSha1.Id },
            { "SHA256", NistObjectIdentifiers.IdSha256.Id },
            { "SHA384", NistObjectIdentifiers.IdSha384.Id },
            { "SHA512", NistObjectIdentifiers.IdSha512.Id }
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly AsymmetricCipherKeyPair keys;
        private readonly SecureRandom random = new SecureRandom();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly Dictionary<string, Holder> holders = new Dictionary<string, Holder>();
        private readonly Dictionary<string, Request> requests = new Dictionary<string, Request>();

        public Server(string prefix, string keyFile)
        {
            listener.Prefixes.Add(prefix);
            using (var reader = new StreamReader(keyFile))
                keys = (AsymmetricCipherKeyPair)new PemReader(reader).ReadObject();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8089/";
            new Server(prefix, args.Length > 1 ? args[1] : "stubs/msign-key.pem").Start();
            Console.WriteLine("MSIGN stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Answer(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            byte[] body;
            try
            {
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var request = json.Deserialize<Dictionary<string, object>>(Decrypt((string)json.Deserialize<Dictionary<string, object>>(text)["encryptedData"]));
                object answer = Route(context.Request.Url.AbsolutePath.TrimEnd('/'), request);
                body = answer as byte[] ?? Encoding.UTF8.GetBytes(json.Serialize(new { encryptedData = Encrypt(json.Serialize(answer)) }));
            }
            catch (Exception error)
            {
                body = Encoding.UTF8.GetBytes(json.Serialize(new { encryptedData = json.Serialize(new { status = false, message = error.Message }) }));
            }
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private object Route(string path, Dictionary<string, object> request)
        {
            switch (path)
            {
                case "/authentication/algorithm": return Algorithm("authentication", request);
                case "/authentication/push": return Push("authentication", request);
                case "/authentication/isdone": return IsDone("authentication", request);
                case "/authentication/finish": return Finish("authentication", request);
                case "/signature/algorithm": return Algorithm("signature", request);
                case "/signature/push": return Push("signature", request);
                case "/signature/isdone": return IsDone("signature", request);
                case "/signature/finish": return Finish("signature", request);
                case "/signature/download": return Download(request);
                case "/certificates": return Certificates(request);
                case "/rsa/push": return RsaPush(request);
                case "/rsa/isdone": return IsDone("rsa", request);
                case "/rsa/finish": return Finish("rsa", request);
                default: throw new Exception("Serviço desconhecido: " + path);
            }
        }

        private static string Text(Dictionary<string, object> request, string name)
        {
            object value;
            return request.TryGetValue(name, out value) ? Convert.ToString(value) : null;
        }

        private static List<Dictionary<string, object>> HashArray(Dictionary<string, object> request)
        {
            return ((System.Collections.IEnumerable)request["hashArray"]).Cast<Dictionary<string, object>>().ToList();
        }

        private static object Refused(string message)
        {
            return new { status = false, message = message };
        }

        private Holder FindHolder(string code)
        {
            Holder holder;
            if (holders.TryGetValue(code, out holder)) return holder;

            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            holder = new Holder { Code = code, Keys = generator.GenerateKeyPair() };

            var name = new X509Name("CN=TITULAR " + code + ":" + code);
            var certificate = new X509V3CertificateGenerator();
            certificate.SetSerialNumber(new BigInteger(63, random).Add(BigInteger.One));
            certificate.SetIssuerDN(name);
            certificate.SetSubjectDN(name);
            certificate.SetNotBefore(DateTime.UtcNow.AddMinutes(-1));
            certificate.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificate.SetPublicKey(holder.Keys.Public);
            holder.Certificate = certificate.Generate(new Asn1SignatureFactory("SHA256WITHRSA", holder.Keys.Private, random));
            return holders[code] = holder;
        }

        private string NewRequest(string kind, Holder holder, string verificationCode)
        {
            string requestCode = Guid.NewGuid().ToString("N");
            requests[requestCode] = new Request { Kind = kind, Holder = holder, VerificationCode = verificationCode };
            return requestCode;
        }

        private Request FindRequest(string kind, Dictionary<string, object> request)
        {
            Request found;
            string requestCode = Text(request, "requestCode") ?? "";
            if (requests.TryGetValue(requestCode, out found) && found.Kind == kind) return found;
            return null;
        }

        private object Algorithm(string kind, Dictionary<string, object> request)
        {
            string code = Text(request, "identityCode");
            if (string.IsNullOrEmpty(code)) return Refused("Identificação do titular não informada");

            string verificationCode = random.Next(1, 99999).ToString("00000");
            string requestCode = NewRequest(kind, FindHolder(code), verificationCode);
            return new { status = true, message = "", algorithm = "SHA256", requestCode = requestCode, verificationCode = verificationCode };
        }

        private object Push(string kind, Dictionary<string, object> request)
        {
            Request found = FindRequest(kind, request);
            if (found == null) return Refused("Requisição não encontrada");

            found.Hashes = HashArray(request);
            return new { status = true, message = "" };
        }

        private object RsaPush(Dictionary<string, object> request)
        {
            string serialNumber = Text(request, "signerSerialNumber");
            string code = Text(request, "signerIdentityCode");
            Holder holder = serialNumber != null
                ? holders.Values.FirstOrDefault(h => h.Certificate.SerialNumber.ToString() == serialNumber && h.Certificate.IssuerDN.ToString() == Text(request, "signerIssuer"))
                : string.IsNullOrEmpty(code) ? null : FindHolder(code);
            if (holder == null) return Refused("Certificado do titular não encontrado");

            string algorithm = Text(request, "signAlgorithm");
            if (!digestOids.ContainsKey(algorithm ?? "")) return Refused("Algoritmo " + algorithm + " inválido");

            string requestCode = NewRequest("rsa", holder, Text(request, "verificationCode"));
            requests[requestCode].Algorithm = algorithm;
            requests[requestCode].Hashes = HashArray(request);
            return new { status = true, message = "", requestCode = requestCode };
        }

        private object IsDone(string kind, Dictionary<string, object> request)
        {
            string requestCode = Text(request, "requestCode");
            Request found = FindRequest(kind, request);
            if (found == null) return new { requestCode = requestCode, requestStatus = "error", message = "Requisição " + requestCode + " não encontrada" };
            if (found.Polls++ == 0) return new { requestCode = requestCode, requestStatus = "waiting", message = "Aguardando confirmação do titular" };

            var idArray = new List<object>();
            foreach (Dictionary<string, object> item in found.Hashes)
            {
                string hash = Text(item, "hash");
                if (kind == "authentication")
                    idArray.Add(new { status = "true", message = "", certificate = Describe(found.Holder), signature = Sign(found, hash), hash = hash });
                else if (kind == "signature")
                    idArray.Add(new { status = "true", message = "" });
                else
                    idArray.Add(new { id = Text(item, "id"), hash = hash, signature = Sign(found, hash) });
            }
            return new { requestCode = requestCode, verificationCode = found.VerificationCode, requestStatus = "ok", message = "", idArray = idArray };
        }

        private object Finish(string kind, Dictionary<string, object> request)
        {
            Request found = FindRequest(kind, request);
            if (found == null || found.Polls < 2) return Refused("Requisição não encontrada ou não confirmada");
            return new { status = true, message = "" };
        }

        private object Download(Dictionary<string, object> request)
        {
            Request found = FindRequest("signature", request);
            if (found == null || found.Polls < 2) throw new Exception("Requisição não encontrada ou não confirmada");

            foreach (Dictionary<string, object> item in found.Hashes)
                if (Text(item, "id") == Text(request, "id")) return Convert.FromBase64String(Sign(found, Text(item, "hash")));
            throw new Exception("Arquivo " + Text(request, "id") + " não encontrado");
        }

        private object Certificates(Dictionary<string, object> request)
        {
            string code = Text(request, "identityCode");
            if (string.IsNullOrEmpty(code)) return Refused("Identificação do titular não informada");

            X509Certificate certificate = FindHolder(code).Certificate;
            var certificados = new[]
            {
                new
                {
                    numeroSerie = certificate.SerialNumber.ToString(),
                    emissor = certificate.IssuerDN.ToString(),
                    cpf = code,
                    cdDispositivo = "1",
                    base64 = Convert.ToBase64String(certificate.GetEncoded()),
                    dataEmissao = certificate.NotBefore.ToUniversalTime().ToString("s"),
                    dataExpiracao = certificate.NotAfter.ToUniversalTime().ToString("s"),
                    nomeDispositivo = "Celular do titular"
                }
            };
            return new { status = true, message = "", certificados = certificados };
        }

        private static object Describe(Holder holder)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            X509Certificate certificate = holder.Certificate;
            return new
            {
                numeroSerie = certificate.SerialNumber.ToString(),
                emissor = certificate.IssuerDN.ToString(),
                validoDe = ((long)(certificate.NotBefore.ToUniversalTime() - epoch).TotalMilliseconds).ToString(),
                validoAte = ((long)(certificate.NotAfter.ToUniversalTime() - epoch).TotalMilliseconds).ToString(),
                titular = "TITULAR " + holder.Code,
                isIcp = "false",
                isPj = "false",
                dataNascimento = "0",
                cpf = holder.Code
            };
        }

        private string Sign(Request request, string base64Hash)
        {
            var digestInfo = new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier(digestOids[request.Algorithm]), DerNull.Instance), Convert.FromBase64String(base64Hash));
            var signer = new Pkcs1Encoding(new RsaBlindedEngine());
            signer.Init(true, request.Holder.Keys.Private);
            byte[] block = digestInfo.GetDerEncoded();
            return Convert.ToBase64String(signer.ProcessBlock(block, 0, block.Length));
        }

        private string Decrypt(string base64)
        {
            var envelope = new CmsEnvelopedData(Convert.FromBase64String(base64));
            foreach (RecipientInformation recipient in envelope.GetRecipientInfos().GetRecipients())
                return Encoding.UTF8.GetString(recipient.GetContent(keys.Private));
            throw new Exception("Envelope sem destinatário");
        }

        private string Encrypt(string text)
        {
            var generator = new CmsEnvelopedDataGenerator();
            generator.AddKeyTransRecipient(keys.Public, Encoding.UTF8.GetBytes("keyId"));
            return Convert.ToBase64String(generator.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(text)), CmsEnvelopedGenerator.Aes256Cbc).GetEncoded());
        }
    }
}
