/*
 * Takes a CPF and one or more texts from the command line, shows the holder's certificate subject,
 * then asks for a signature over the SHA-256 hash of each text. It polls IsDoneRsa once a second
 * until the request leaves the waiting state, then prints each returned id with its signature. A
 * refusal from the signing call prints the service message and ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Plugin;
using Plugin.Entities;

namespace ApiMobileId
{
    /// Exemplo: Program CPF texto [texto ...] mostra o certificado do titular e pede a assinatura do hash SHA-256 de cada texto.
    public class Program
    {
        public static void Main(string[] args)
        {
            // Needs the CPF and at least one text, so fewer than two arguments only prints the
            // usage line.
            if (args.Length < 2)
            {
                Console.WriteLine("Uso: ApiMobileId CPF texto [texto ...]");
                return;
            }
            string cpf = args[0];
            Console.WriteLine("Certificado: " + ApiMobileId.buscaCertificadoBase64(cpf).Subject);

            List<String> hashes;
            // ToList makes the query run inside the using block, while the SHA256 object is still
            // alive; a lazy query would hash after Dispose. Each hash is base64 of SHA-256 over
            // the UTF-8 bytes of one text.
            using (SHA256 sha256 = SHA256.Create())
                hashes = args.Skip(1).Select(text => Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)))).ToList();

            // One text goes through assinar and several through assinarLote; for example, the
            // arguments "um dois" give two hashes and one batch request.
            EncryptedData encryptedData = hashes.Count == 1 ? ApiMobileId.assinar(hashes[0], cpf) : ApiMobileId.assinarLote(hashes, cpf);
            if (!encryptedData.Status)
            {
                Console.WriteLine("Recusado: " + encryptedData.Message);
                return;
            }
            Console.WriteLine("Código de verificação: " + encryptedData.VerificationCode + " (confirme no celular)");

            RsaRequestReturn result = ServicesPlugin.Instance.IsDoneRsa(encryptedData.RequestCode);
            // Any status other than "waiting", in any letter case, ends the loop, so a failed
            // request also falls through to printing IdArray.
            while (result.RequestStatus.ToLower().Equals("waiting"))
            {
                Thread.Sleep(1000);
                result = ServicesPlugin.Instance.IsDoneRsa(encryptedData.RequestCode);
            }
            foreach (ContentRsa content in result.IdArray)
                Console.WriteLine(content.Id + ": " + content.Signature);
        }
    }
}
