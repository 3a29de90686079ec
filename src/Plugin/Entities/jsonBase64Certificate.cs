/*
 * Shapes a response holding a status, a message and an array of certificados. Each entry lists one
 * certificate's serial, issuer, CPF, device, Base64 body and dates as strings, the same fields
 * Base64CertificateReturn exposes.
 */
using System;

namespace Plugin.Entities
{
    [Serializable]
    class jsonBase64Certificate
    {
        public string status;
        public string message;
        public certificados[] certificados;
    }

    [Serializable]
    class certificados
    {
        public string numeroSerie;
        public string emissor;
        public string cpf;
        public string cdDispositivo;
        public string base64;
        public string dataEmissao;
        public string dataExpiracao;
        public string nomeDispositivo;
    }
}
