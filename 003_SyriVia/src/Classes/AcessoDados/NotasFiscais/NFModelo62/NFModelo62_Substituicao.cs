/*
 * Holds the replacement data for one note, linked through NotaFiscalID. The _Sub fields record the
 * replaced document's key, group, CNPJ, model, series, number, issue period, hash and reason,
 * alongside creation data. Every field is a plain property. Only GeradoEm and GeradoPor are
 * derived, from DataCadastro and Cadastro.
 */
using System;
using System.Runtime.InteropServices;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_Substituicao
    {
        private Int64 iD;
        public Int64 ID
        {
            get { return iD; }
            set { iD = value; }
        }

        /// <summary>
        /// GUID is a non-nullable Guid here, so an unset instance reads Guid.Empty instead of null.
        /// </summary>
        private Guid guid;
        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        private Int64 notaFiscalID;
        public Int64 NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }

        private string chaveNFComOriginal_Sub;
        public string ChaveNFComOriginal_Sub
        {
            get { return chaveNFComOriginal_Sub; }
            set { chaveNFComOriginal_Sub = value; }
        }

        private string grupoNFModelo_Sub;
        public string GrupoNFModelo_Sub
        {
            get { return grupoNFModelo_Sub; }
            set { grupoNFModelo_Sub = value; }
        }

        private string cNPJFiscal_Sub;
        public string CNPJFiscal_Sub
        {
            get { return cNPJFiscal_Sub; }
            set { cNPJFiscal_Sub = value; }
        }

        private string modeloDocumento_Sub;
        public string ModeloDocumento_Sub
        {
            get { return modeloDocumento_Sub; }
            set { modeloDocumento_Sub = value; }
        }

        private string serieDocumento_Sub;
        public string SerieDocumento_Sub
        {
            get { return serieDocumento_Sub; }
            set { serieDocumento_Sub = value; }
        }

        /// <summary>
        /// NumeroDocumentoFiscal_Sub is the only nullable number among the _Sub fields. The key,
        /// series, model and period stay strings, so leading zeros are kept exactly as given.
        /// </summary>
        private int? numeroDocumentoFiscal_Sub;
        public int? NumeroDocumentoFiscal_Sub
        {
            get { return numeroDocumentoFiscal_Sub; }
            set { numeroDocumentoFiscal_Sub = value; }
        }

        /// <summary>
        /// CompetenciaEmissao_Sub is free text; this class checks no format.
        /// </summary>
        private string competenciaEmissao_Sub;
        public string CompetenciaEmissao_Sub
        {
            get { return competenciaEmissao_Sub; }
            set { competenciaEmissao_Sub = value; }
        }

        private string hash115_Sub;
        public string Hash115_Sub
        {
            get { return hash115_Sub; }
            set { hash115_Sub = value; }
        }

        private string motivo_Sub;
        public string Motivo_Sub
        {
            get { return motivo_Sub; }
            set { motivo_Sub = value; }
        }

        private int cadastroID;
        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private DateTime dataCadastro;
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        private string cadastro;
        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        /// <summary>
        /// Separators follow the current culture. An unset DataCadastro prints as 01/01/0001
        /// 00:00:00.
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
