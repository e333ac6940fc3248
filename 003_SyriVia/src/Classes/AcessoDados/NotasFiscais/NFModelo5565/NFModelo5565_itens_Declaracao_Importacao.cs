/*
 * Holds the import-declaration data for one item: NumeroDI and DataDI, the Desembaraco place,
 * state and date, ViaTransporte, ValorAFRMM, TipoIntermedio with CNPJ and UFTerceiro, and
 * Exportador. It is keyed like the other section classes, by ID and GUID, with NFItenID and
 * NotaFiscalID pointing to the owning item and note. Its members only store values, apart from
 * GeradoEm and GeradoPor, which read DataCadastro and Cadastro back.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_Declaracao_Importacao
    {
        public long ID
        {
            get { return id; }
            set { id = value; }
        }
        private long id;

        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }
        private Guid guid;

        public long NFItenID
        {
            get { return nFItenID; }
            set { nFItenID = value; }
        }
        private long nFItenID;

        public long NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }
        private long notaFiscalID;

        public string NumeroDI
        {
            get { return numeroDI; }
            set { numeroDI = value; }
        }
        private string numeroDI;

        /// <summary>
        /// DataDI and DataDesembaraco are non-nullable DateTime, so an unset date reads
        /// DateTime.MinValue rather than null. To tell a missing date apart, a reader has to
        /// compare against that value.
        /// </summary>
        public DateTime DataDI
        {
            get { return dataDI; }
            set { dataDI = value; }
        }
        private DateTime dataDI;

        public string LocalDesembaraco
        {
            get { return localDesembaraco; }
            set { localDesembaraco = value; }
        }
        private string localDesembaraco;

        public string UFDesembaraco
        {
            get { return uFDesembaraco; }
            set { uFDesembaraco = value; }
        }
        private string uFDesembaraco;

        public DateTime DataDesembaraco
        {
            get { return dataDesembaraco; }
            set { dataDesembaraco = value; }
        }
        private DateTime dataDesembaraco;

        /// <summary>
        /// ViaTransporte and TipoIntermedio are strings, kept as given with no check against any
        /// fixed list.
        /// </summary>
        public string ViaTransporte
        {
            get { return viaTransporte; }
            set { viaTransporte = value; }
        }
        private string viaTransporte;

        /// <summary>
        /// Read as 0 when unset, the same as an amount explicitly set to 0.
        /// </summary>
        public decimal ValorAFRMM
        {
            get { return valorAFRMM; }
            set { valorAFRMM = value; }
        }
        private decimal valorAFRMM;

        public string TipoIntermedio
        {
            get { return tipoIntermedio; }
            set { tipoIntermedio = value; }
        }
        private string tipoIntermedio;

        /// <summary>
        /// Free text with no length or digit check here, so punctuation and spacing pass through as
        /// entered.
        /// </summary>
        public string CNPJ
        {
            get { return cNPJ; }
            set { cNPJ = value; }
        }
        private string cNPJ;

        public string UFTerceiro
        {
            get { return uFTerceiro; }
            set { uFTerceiro = value; }
        }
        private string uFTerceiro;

        public string Exportador
        {
            get { return exportador; }
            set { exportador = value; }
        }
        private string exportador;

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }
        private string cadastro;

        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }
        private int cadastroID;

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }
        private DateTime dataCadastro;

        /// <summary>
        /// Same pattern as the item class, with '/' and ':' following the current culture's
        /// separators.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return cadastro; }
        }
    }
}
