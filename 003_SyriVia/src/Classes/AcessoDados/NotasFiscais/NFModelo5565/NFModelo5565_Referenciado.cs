/*
 * Holds one referenced-document record linked by NotaFiscalID, with a key string and its parts
 * kept as separate fields, plus who created it and when. Properties pass straight through to
 * private fields without validation or derivation, so the key and its parts are never checked
 * against each other.
 */
using SyriVia.Classes.Funcoes;
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Referenciado
    {
        private Int64 id;
        private Guid guid;
        private Int64 notaFiscalID;
        private string chaveNFe;
        private Int32 codigoUF;
        /// <summary>
        /// AnoMes is a single Int32 rather than a date, so it reads 0 when unset and the class
        /// imposes no range on it.
        /// </summary>
        private Int32 anoMes;
        private string cnpj;
        private string modelo;
        private Int32 serie;
        private Int32 numero;

        private string cadastro;
        private int cadastroID = 0;
        private DateTime dataCadastro;

        //----------------------------------------------
        public Int64 ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string ChaveNFe { get => chaveNFe; set => chaveNFe = value; }
        public int CodigoUF { get => codigoUF; set => codigoUF = value; }
        public int AnoMes { get => anoMes; set => anoMes = value; }
        public string CNPJ { get => cnpj; set => cnpj = value; }
        public string Modelo { get => modelo; set => modelo = value; }
        public int Serie { get => serie; set => serie = value; }
        public int Numero { get => numero; set => numero = value; }

        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }


        /// <summary>
        /// Two-digit day and month with a 24-hour clock and culture-specific separators; an unset
        /// DataCadastro prints DateTime.MinValue's text.
        /// </summary>
        public string GeradoEm { get => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        public string GeradoPor { get => Cadastro; }
    }
}
