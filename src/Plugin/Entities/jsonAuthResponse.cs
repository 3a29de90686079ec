/*
 * Describes, in three internal serializable classes, the nested shape of an authentication
 * response. It holds a request code, status and message, then an idArray whose items each carry a
 * status, message, signature, content, hash and certificate object. Every certificate field is a
 * string, including the validity dates, birth date and the isIcp and isPj flags. Any conversion to
 * the typed fields of AuthenticationReturn therefore has to parse them.
 */
using System;

namespace Plugin.Entities
{ 
    [Serializable]
    class jsonAuthResponse
    {
        public string requestCode;
        public string requestStatus;
        public string message;
        public id[] idArray;
    }

    [Serializable]
    class id
    {
        public string status;
        public string message;
        /// <summary>
        /// The nested object's field names match the parameters of the AuthenticationReturn
        /// constructor one for one.
        /// </summary>
        public certificate certificate;
        public string signature;
        public string content;
        public string hash;
    }

    [Serializable]
    class certificate
    {
       public string numeroSerie;
       public string emissor;
       public string validoDe;
       public string validoAte;
       public string titular;
       public string email;
       public string upn;
       public string isIcp;
       public string isPj;
       public string dataNascimento;
       public string cpf;
       public string pisPasep;
       public string rg;
       public string orgaoExpedidor;
       public string ufExpedidor;
       public string cei;
       public string tituloEleitor;
       public string zonaEleitoral;
       public string secaoEleitoral;
       public string municipioEleitoral;
       public string ufEleitoral;
       public string responsavelCnpj;
       public string nomeEmpresarial;
       public string cnpj;
    }
}
