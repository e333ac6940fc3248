using NFModelo5565_lib.NF;
using System.Collections.Generic;

namespace NFModelo5565_lib
{
    /// <summary>
    /// The note's identification group (ide): numbering, dates, environment and the codes that
    /// make up the access key.
    /// </summary>
    [System.Serializable]
    public class Identificacao
    {
        public Identificacao() { }

        /// <summary>The layout version the note is written in.</summary>
        public Identificacao(string versao)
        {
            Versao = versao;
        }

        public string Versao { get; set; }
        /// <summary>The note's id in the web system; written to ide only on unsigned documents.</summary>
        public long NotaFiscalID { get; set; }
        public string Chave { get; set; }
        public int Digito_Verificador { get; set; }
        /// <summary>cNF, the random part of the access key.</summary>
        public int Codigo { get; set; }
        public string Uf { get; set; }
        public string NatOp { get; set; }
        public eTipoPgto Pgto { get; set; }
        public int Modelo { get; set; }
        public int Serie { get; set; }
        public int Numero { get; set; }
        public DateTime Emissao { get; set; }
        public DateTime Saida_entrada { get; set; }
        public eTipoDocumento Tipo { get; set; }
        public int Codigo_Municipio { get; set; }
        /// <summary>cMunFGIBS, written only for internet sales with no recipient and no delivery place.</summary>
        public int? Codigo_Municipio_IBS_CBS { get; set; }
        public eFormatoImpressao Formato_impressao { get; set; }
        public eFormaEmissao Forma_emissao { get; set; } = eFormaEmissao.Normal;
        public eAmbiente Ambiente { get; set; }
        public eFinalidade Finalidade { get; set; }
        public eConsumidorFinal Consumidor { get; set; }
        public ePresencaConsumidor PresencaConsumidor { get; set; }
        /// <summary>indIntermed: 1 when the sale went through an intermediary's platform.</summary>
        public int Intermediador { get; set; }
        public string CNPJIntermediador { get; set; }
        public string IDCadIntTran { get; set; }
        public eProcesso Processo { get; set; }
        public CompraGovernamental CompraGovernamental { get; set; }
        /// <summary>Access keys of the NF-e this note refers to.</summary>
        public List<string> Referencia_nfe { get; set; } = new List<string>();
        /// <summary>Referred documents that have no access key (model 1/1A).</summary>
        public List<Referencia> Referencia_nf { get; set; } = new List<Referencia>();
    }
}
