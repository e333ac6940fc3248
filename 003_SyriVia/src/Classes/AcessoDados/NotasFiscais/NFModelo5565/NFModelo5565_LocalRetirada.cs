/*
 * Holds a pickup address for a fiscal note. It has the same fields as the delivery address record
 * but is a separate type, so a change to one class is not carried into the other. Values are
 * stored as given, and GeradoEm and GeradoPor read the audit fields.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_LocalRetirada
    {
        #region Membros

        long id;
        Guid guid;
        long notaFiscalID;
        /// <summary>
        /// The address parts and CEP are strings, so any mask or leading zeros in CEP are kept
        /// exactly as given.
        /// </summary>
        string cnpjcpf, logradouro, numero, complemento,
            bairro;
        int codigo_Mun;
        string municipio, uf, cep;
        /// <summary>
        /// Exterior is nullable, so null means unset; Codigo_Mun is not nullable and reads 0
        /// instead.
        /// </summary>
        int? exterior;
        string cadastro;
        int cadastroID;
        DateTime dataCadastro;

        #endregion

        #region Propriedades

        public long ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string CNPJCPF { get => cnpjcpf; set => cnpjcpf = value; }
        public string Logradouro { get => logradouro; set => logradouro = value; }
        public string Numero { get => numero; set => numero = value; }
        public string Complemento { get => complemento; set => complemento = value; }
        public string Bairro { get => bairro; set => bairro = value; }
        public int Codigo_Mun { get => codigo_Mun; set => codigo_Mun = value; }
        public string Municipio { get => municipio; set => municipio = value; }
        public string UF { get => uf; set => uf = value; }
        public string CEP { get => cep; set => cep = value; }
        public int? Exterior { get => exterior; set => exterior = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        #endregion

        #region Propriedades Apenas Leitura
        /// <summary>
        /// Gives 24-hour date-time text, with separators that follow the current culture.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        #endregion

    }
  
}
