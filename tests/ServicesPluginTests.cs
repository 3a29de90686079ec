using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Plugin;
using Plugin.Entities;
using Xunit;
using static Plugin.ServicesPlugin;

namespace Plugin.Tests
{
    /// Starts the MSIGN stand-in (stubs/) on the address of the shipped Configuration.xml.
    public class StandIn : IDisposable
    {
        /// <summary>
        /// The address and the key file must be the ones the plugin sends to. The key path is
        /// relative, so it only resolves when the tests run from the folder that holds stubs.
        /// </summary>
        private readonly MsignService.Server server = new MsignService.Server("http://127.0.0.1:8089/", "stubs/msign-key.pem");

        public StandIn() { server.Start(); }

        public void Dispose() { server.Stop(); }

        public static X509Certificate2 Certificate(Identity identity)
        {
            return new X509Certificate2(Convert.FromBase64String(ServicesPlugin.Instance.GetCertificates(identity)[0].CertificadoBase64));
        }
    }

    /// <summary>
    /// As a collection fixture, one StandIn is shared by both test classes, so the port is bound
    /// once. xUnit also runs the classes in a shared collection one after another rather than in
    /// parallel.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }

    [Collection("stand-in")]
    public class ServicesPluginTests
    {
        /// <summary>
        /// A single CPF for every test, so the certificate fetched in one test matches the key that
        /// signed in another.
        /// </summary>
        private readonly Identity identity = new Identity("12345678909", "CPF");

        [Fact]
        public void AuthenticationGivesTheHolderOnceConfirmed()
        {
            RequestReturn request = ServicesPlugin.Instance.Authentication(identity, "Testes");
            Assert.False(string.IsNullOrEmpty(request.RequestCode));
            Assert.False(string.IsNullOrEmpty(request.VerificationCode));

            // The first poll is the waiting one and gives null. Only the second poll carries the
            // holder.
            Assert.Null(ServicesPlugin.Instance.IsDone(request.RequestCode));
            AuthenticationReturn holder = ServicesPlugin.Instance.IsDone(request.RequestCode);

            Assert.Equal("12345678909", holder.Cpf);
            // The serial number of the authenticating certificate must equal that of the listed
            // certificate, which proves both come from the same holder.
            Assert.Equal(ServicesPlugin.Instance.GetCertificates(identity)[0].NumeroSerie, holder.NumeroSerie);
        }

        [Fact]
        public void SignatureWritesEachFileSignature()
        {
            // A fresh temporary folder per run, so input and .p7s files from earlier runs can't be
            // mixed up with these.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var files = new List<SignFile>();
            for (int id = 1; id <= 2; id++)
            {
                files.Add(new SignFile { Id = id, InputFile = Path.Combine(folder, id + ".txt"), OutputFile = Path.Combine(folder, id + ".p7s") });
                File.WriteAllText(files.Last().InputFile, "documento " + id);
            }

            EncryptedData request = ServicesPlugin.Instance.Signature("CMS", identity, "Testes", files);
            Assert.True(request.Status);
            // False on the waiting poll and true once the request is done. The second call is also
            // when the output files are expected to be written.
            Assert.False(ServicesPlugin.Instance.IsDone(request.RequestCode, files));
            Assert.True(ServicesPlugin.Instance.IsDone(request.RequestCode, files));

            RSA key = StandIn.Certificate(identity).GetRSAPublicKey();
            foreach (SignFile file in files)
                Assert.True(key.VerifyData(File.ReadAllBytes(file.InputFile), File.ReadAllBytes(file.OutputFile), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void GetCertificatesGivesTheHolderCertificate()
        {
            Base64CertificateReturn certificate = ServicesPlugin.Instance.GetCertificates(identity).Single();

            Assert.Equal("12345678909", certificate.Cpf);
            Assert.Contains("12345678909", new X509Certificate2(Convert.FromBase64String(certificate.CertificadoBase64)).Subject);
        }

        [Fact]
        public void RsaSignsContentsAndGivenHashes()
        {
            X509Certificate2 certificate = StandIn.Certificate(identity);
            Base64CertificateReturn listed = ServicesPlugin.Instance.GetCertificates(identity)[0];
            byte[] content = Encoding.UTF8.GetBytes("conteúdo");
            byte[] hash = SHA512.Create().ComputeHash(content);

            // contents, hashed by the plugin, for the holder's identity
            EncryptedData request = ServicesPlugin.Instance.Signature(EnumSignatureType.RSA, EnumAlgorithmType.SHA256, identity, null, null, false, "Testes",
                new List<ContentRsa> { new ContentRsa { Id = 1, Content = Convert.ToBase64String(content) } });
            Assert.True(request.Status);
            Assert.Equal("waiting", ServicesPlugin.Instance.IsDoneRsa(request.RequestCode).RequestStatus);
            RsaRequestReturn result = ServicesPlugin.Instance.IsDoneRsa(request.RequestCode);
            // The verification code handed out when the request was made must come back in the
            // finished result.
            Assert.Equal(request.VerificationCode, result.VerificationCode);
            // Contents are sent, not hashes, so the signature is checked against the original
            // bytes with SHA-256, the algorithm the request named.
            Assert.True(certificate.GetRSAPublicKey().VerifyData(content, Convert.FromBase64String(result.IdArray.Single().Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // a given hash, for the certificate's serial number and issuer
            request = ServicesPlugin.Instance.Signature(EnumSignatureType.RSA, EnumAlgorithmType.SHA512, identity, listed.NumeroSerie, listed.Emissor, true, "Testes",
                new List<ContentRsa> { new ContentRsa { Id = 1, Hash = Convert.ToBase64String(hash) } });
            // Here the holder is looked up by certificate serial number and issuer rather than by
            // CPF. The hash was made with SHA-512, so the check uses SHA-512 to match the
            // algorithm the request named.
            ServicesPlugin.Instance.IsDoneRsa(request.RequestCode);
            result = ServicesPlugin.Instance.IsDoneRsa(request.RequestCode);
            Assert.True(certificate.GetRSAPublicKey().VerifyHash(hash, Convert.FromBase64String(result.IdArray.Single().Signature), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ServiceErrorsComeOutWithTheServiceMessage()
        {
            Exception refused = Assert.Throws<Exception>(() => ServicesPlugin.Instance.Authentication(new Identity("", "cpf"), "Testes"));
            Assert.Equal("Identificação do titular não informada", refused.Message);

            // A request code that was never issued gets an error status that names the code, and
            // that text must reach the exception.
            Exception unknown = Assert.Throws<Exception>(() => ServicesPlugin.Instance.IsDone("nunca-emitido"));
            Assert.Contains("nunca-emitido", unknown.Message);
        }
    }
}
