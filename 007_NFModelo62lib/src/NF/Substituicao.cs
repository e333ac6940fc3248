/*
 * Holds the substitution block of a note: its own ID, the owning NotaFiscalID, the original access
 * key, reference fields for the replaced document and a reason. Each member is a plain
 * pass-through property with no validation.
 */
namespace NFModelo62_lib.NF
{
    public class Substituicao
    {
        private long iD;
        private long notaFiscalID;
        private string chaveNFComOriginal_Sub;
        private string grupoNFModelo_Sub;
        private string cNPJFiscal_Sub;
        private string modeloDocumento_Sub;
        private string serieDocumento_Sub;
        /// <summary>
        /// Nullable, so an absent document number stays distinct from 0; the other reference fields
        /// are strings that start null.
        /// </summary>
        private int? numeroDocumentoFiscal_Sub;
        private string competenciaEmissao_Sub;
        private string hash115_Sub;
        private string motivo_Sub;

        /// <summary>
        /// Both ids are longs that read 0 until set, and nothing here ties NotaFiscalID to
        /// Identificacao.NotaFiscalID.
        /// </summary>
        public long ID { get => iD; set => iD = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string ChaveNFComOriginal_Sub { get => chaveNFComOriginal_Sub; set => chaveNFComOriginal_Sub = value; }
        public string GrupoNFModelo_Sub { get => grupoNFModelo_Sub; set => grupoNFModelo_Sub = value; }
        public string CNPJFiscal_Sub { get => cNPJFiscal_Sub; set => cNPJFiscal_Sub = value; }
        public string ModeloDocumento_Sub { get => modeloDocumento_Sub; set => modeloDocumento_Sub = value; }
        public string SerieDocumento_Sub { get => serieDocumento_Sub; set => serieDocumento_Sub = value; }
        public int? NumeroDocumentoFiscal_Sub { get => numeroDocumentoFiscal_Sub; set => numeroDocumentoFiscal_Sub = value; }
        public string CompetenciaEmissao_Sub { get => competenciaEmissao_Sub; set => competenciaEmissao_Sub = value; }
        public string Hash115_Sub { get => hash115_Sub; set => hash115_Sub = value; }
        public string Motivo_Sub { get => motivo_Sub; set => motivo_Sub = value; }
    }
}
