using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;

using Plugin;
using Plugin.Entities;
using static Plugin.ServicesPlugin;

namespace ApiMobileId
{
    /// <summary>
    /// Static wrappers over ServicesPlugin.Instance for RSA signing and certificate lookup. Every
    /// call identifies the holder by a CPF identity.
    /// </summary>
    public class ApiMobileId
    {
                
        public static EncryptedData assinar(String hash, String cpf)
        {
        
             List<ContentRsa> listHashes = new List<ContentRsa>();
             // The single hash gets Id 1, the same Id assinarLote gives the first item, so results
             // are read the same way in both paths.
             listHashes.Add(new ContentRsa() { Id = 1, Hash = hash });
                
            // This is parsed case-insensitively from the name and yields EnumAlgorithmType.SHA256.
            // It throws ArgumentException if the name no longer matches a member.
            EnumAlgorithmType algoritmoHash = (EnumAlgorithmType)Enum.Parse(typeof(EnumAlgorithmType), "SHA256", true);

            ///Modelo de identity com cpf para indentificação do certificado, pode ser passado o e-PF no lugar.
            Identity identity = new Identity(cpf, "CPF");

            ///Solicitação de assinatura para o servidor passando os parametros.
            EncryptedData encryptedData = ServicesPlugin.Instance.Signature(EnumSignatureType.RSA, algoritmoHash, identity,
                                                                           null, null, true,
                                                                           "Assinador VELROVO", listHashes);
            return encryptedData;
            
        }

        public static EncryptedData assinarLote(List<String> hashList, String cpf)
        {

            List<ContentRsa> listHashes = new List<ContentRsa>();

            //Adicionando à lista de hashes que serão assinadas no mesmo lote.

            int id = 1;
           
            // An empty hashList sends an empty hashArray in the push.
            foreach (var hash in hashList) {

                // Ids are 1-based positions in hashList. For example, three hashes get Ids 1, 2
                // and 3, and the Id is how each signature in the result is matched back to its
                // hash.
                listHashes.Add(new ContentRsa() { Id = id, Hash = hash });
                id++;

            };


            EnumAlgorithmType algoritmoHash = (EnumAlgorithmType)Enum.Parse(typeof(EnumAlgorithmType), "SHA256", true);

            ///Modelo de identity com cpf para indentificação do certificado, pode ser passado o e-PF no lugar.
            Identity identity = new Identity(cpf, "CPF");

            ///Solicitação de assinatura para o servidor passando os parametros.
            EncryptedData encryptedData = ServicesPlugin.Instance.Signature(EnumSignatureType.RSA, algoritmoHash, identity,
                                                                           null, null, true,
                                                                           "Assinador VELROVO", listHashes);
            return encryptedData;
        }




        /// <summary>
        /// Returns the Base64 of the first certificate, which GetCertificates sorts as the most
        /// recently issued. An empty result list makes results[0] throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static String buscaCertificados(String cpf)
        {
            Identity identity = new Identity(cpf, "CPF");

            ///Solicitação de busca de certificados.
            List<Base64CertificateReturn> results = ServicesPlugin.Instance.GetCertificates(identity);

            ///Obtenção do primeiro certificado retornado para o CPF.
            Base64CertificateReturn certificate = results[0];
            return certificate.CertificadoBase64;
        }


        public static X509Certificate2 buscaCertificadoBase64(String cpf)
        {
            string certificadoB64;
           
            certificadoB64 = buscaCertificados(cpf);

            // Throws FormatException if the text returned by the service is not valid Base64.
            byte[] bytes = Convert.FromBase64String(certificadoB64);

            X509Certificate2 x509Certificate2 = new X509Certificate2(bytes);
            
            return x509Certificate2;
        }

    }
}
