/*
 * Holds the details of one certificate as a read-only object. The internal constructor copies
 * twenty-four values into private fields, and each public property returns its field, so an
 * instance cannot change after it is built. The fields pair one-to-one with the certificate class
 * in jsonAuthResponse.cs, which keeps every value as a string. Here, the two validity dates and
 * the birth date are DateTime, and IsIcp and IsPj are bool.
 */
using System;

namespace Plugin.Entities
{
    public class AuthenticationReturn
    {
        private string _numeroSerie;
        private string _emissor;
        private DateTime _validoDe;
        private DateTime _validoAte;
        private string _titular;
        private string _email;
        private string _upn;
        private bool _isIcp;
        private bool _isPj;
        private DateTime _dataNascimento;
        private string _cpf;
        private string _pisPasep;
        private string _rg;
        private string _orgaoExpedidor;
        private string _ufExpedidor;
        private string _cei;
        private string _tituloEleitor;
        private string _zonaEleitoral;
        private string _secaoEleitoral;
        private string _municipioEleitoral;
        private string _ufEleitoral;
        private string _responsavelCnpj;
        private string _nomeEmpresarial;
        private string _cnpj;


        /// <summary>
        /// Leaves every field at its default: strings are null, flags are false, and ValidoDe,
        /// ValidoAte and DataNascimento are DateTime.MinValue. An empty instance therefore reports
        /// that minimum date rather than signalling that no data is present.
        /// </summary>
        public AuthenticationReturn () { }

        /// <summary>
        /// Only code in the same assembly can fill an instance. Arguments are stored exactly as
        /// given with no checks, so a null string argument becomes a null property, and ValidoDe
        /// and ValidoAte are kept without being compared.
        /// </summary>
        internal AuthenticationReturn (string numeroSerie, string emissor, DateTime validoDe, DateTime validoAte, 
                                string titular, string email, string upn, bool isIcp, bool isPj, 
                                DateTime dataNascimento, string cpf, string pisPasep, string rg, string orgaoExpedidor,
                                string ufExpedidor, string cei, string tituloEleitor, string zonaEleitoral,
                                string secaoEleitoral, string municipioEleitoral, string ufEleitoral,
                                string responsavelCnpj, string nomeEmpresarial, string cnpj)
        {
            _numeroSerie = numeroSerie;
            _emissor = emissor;
            _validoDe = validoDe;
            _validoAte = validoAte;
            _titular = titular;
            _email = email;
            _upn = upn;
            _isIcp = isIcp;
            _isPj = isPj;
            _dataNascimento = dataNascimento;
            _cpf = cpf;
            _pisPasep = pisPasep;
            _rg = rg;
            _orgaoExpedidor = orgaoExpedidor;
            _ufExpedidor = ufExpedidor;
            _cei = cei;
            _tituloEleitor = tituloEleitor;
            _zonaEleitoral = zonaEleitoral;
            _secaoEleitoral = secaoEleitoral;
            _municipioEleitoral = municipioEleitoral;
            _ufEleitoral = ufEleitoral;
            _responsavelCnpj = responsavelCnpj;
            _nomeEmpresarial = nomeEmpresarial;
            _cnpj = cnpj;
        }

        /// <summary>
        /// No property has a setter, so the values fixed by the constructor stay for the object's
        /// lifetime.
        /// </summary>
        public string NumeroSerie { get { return _numeroSerie; } }
        public string Emissor { get { return _emissor; } }
        public DateTime ValidoDe { get { return _validoDe; } }
        public DateTime ValidoAte { get { return _validoAte; } }
        public string Titular { get { return _titular; } }
        public string Email { get { return _email; } }
        public string Upn { get { return _upn; } }
        public bool IsIcp { get { return _isIcp; } }
        public bool IsPj { get { return _isPj; } }
        public DateTime DataNascimento { get { return _dataNascimento; } }
        public string Cpf { get { return _cpf; } }
        public string  PisPasep { get { return _pisPasep; } }
        public string Rg { get { return _rg; } }
        public string OrgaoExpedidor { get { return _orgaoExpedidor; } }
        public string UfExpedidor { get { return _ufExpedidor; } }
        public string Cei { get { return _cei; } }
        public string TituloEleitor { get { return _tituloEleitor; } }
        public string ZonaEleitoral { get { return _zonaEleitoral; } }
        public string SecaoEleitoral { get { return _secaoEleitoral; } }
        public string MunicipioEleitoral { get { return _municipioEleitoral; } }
        public string UfEleitoral { get { return _ufEleitoral; } }
        public string ResponsavelCnpj { get { return _responsavelCnpj; } }
        public string NomeEmpresarial { get { return _nomeEmpresarial; } }
        public string Cnpj { get { return _cnpj; } }
    }
}
