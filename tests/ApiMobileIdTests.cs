using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Plugin.Entities;
using Xunit;

namespace Plugin.Tests
{
    [Collection("stand-in")]
    public class ApiMobileIdTests
    {
        [Fact]
        public void AssinarLoteSignsEachHashWithTheHolderCertificate()
        {
            var hashes = new List<byte[]> { SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("um")), SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("dois")) };

            EncryptedData request = ApiMobileId.ApiMobileId.assinarLote(hashes.ConvertAll(Convert.ToBase64String), "98765432100");
            Assert.True(request.Status);
            ServicesPlugin.Instance.IsDoneRsa(request.RequestCode);
            RsaRequestReturn result = ServicesPlugin.Instance.IsDoneRsa(request.RequestCode);

            // Each signature is checked against the raw hash at the same index, which relies on
            // IdArray keeping the order in which the hashes were sent.
            RSA key = ApiMobileId.ApiMobileId.buscaCertificadoBase64("98765432100").GetRSAPublicKey();
            Assert.Equal(2, result.IdArray.Count);
            for (int i = 0; i < 2; i++)
                Assert.True(key.VerifyHash(hashes[i], Convert.FromBase64String(result.IdArray[i].Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
