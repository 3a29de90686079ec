/*
 * Carries one certificate returned in Base64 form: its serial number, issuer, CPF, device code and
 * name, and its issue and expiry dates. All of these are kept as strings and exposed through
 * read-only properties, mirroring the certificados class in jsonBase64Certificate.cs field for
 * field.
 */
namespace Plugin.Entities
{
    public class Base64CertificateReturn
    {
        private string _numeroSerie;
        private string _emissor;
        private string _cpf;
        private string _cdDispositivo;
        private string _base64;
        private string _dataEmissao;
        private string _dataExpiracao;
        private string _nomeDispositivo;

        public Base64CertificateReturn () { }

        /// <summary>
        /// The parameters share their names with the fields, so each assignment needs this. to
        /// reach the field; without it every line would assign a parameter to itself and leave the
        /// field null.
        /// </summary>
        public Base64CertificateReturn (string _numeroSerie, string _emissor, string _cpf, string
                                                _cdDispositivo, string _base64, string _dataEmissao,
                                                string _dataExpiracao, string _nomeDispositivo)
        {
            this._numeroSerie = _numeroSerie;
            this._emissor = _emissor;
            this._cpf = _cpf;
            this._cdDispositivo = _cdDispositivo;
            this._base64 = _base64;
            this._dataEmissao = _dataEmissao;
            this._dataExpiracao = _dataExpiracao;
            this._nomeDispositivo = _nomeDispositivo;
        }

        public string NumeroSerie { get { return _numeroSerie; } }
        public string Emissor { get { return _emissor; } }
        public string Cpf { get { return _cpf; } }
        /// <summary>
        /// Two property names differ from their fields: CodigoDispositivo returns _cdDispositivo
        /// and CertificadoBase64 returns _base64.
        /// </summary>
        public string CodigoDispositivo { get { return _cdDispositivo; } }
        public string CertificadoBase64 { get { return _base64; } }
        public string DataEmissao { get { return _dataEmissao; } }
        public string DataExpiracao { get { return _dataExpiracao; } }
        public string NomeDispositivo { get { return _nomeDispositivo; } }
    }
}
