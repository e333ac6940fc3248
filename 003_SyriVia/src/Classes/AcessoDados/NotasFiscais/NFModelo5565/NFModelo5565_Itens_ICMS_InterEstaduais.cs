/*
 * Holds one item's interstate ICMS split for a fiscal note: the destination base, rates and
 * values, the sender's value and the FCP share. Each property just stores and returns its field,
 * so callers must compute the figures and keep them consistent. GeradoEm and GeradoPor expose the
 * audit fields read-only.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Itens_ICMS_InterEstaduais
    {
        #region Membros

        /// <summary>
        /// Unlike the other records the backing field is named iD, but the public property is still
        /// ID, so mapping by property name is unaffected.
        /// </summary>
        long iD;
        Guid guid;
        long nFItenID, notaFiscalID;
        string tipo;
        /// <summary>
        /// Amounts default to 0 and are never derived here. For example, setting
        /// BaseCalculoICMSUFDestino to 1000 and AliquotaICMSUFDestino to 18 leaves
        /// ValorICMSUFDestino at 0 until the caller sets it.
        /// </summary>
        decimal baseCalculoICMSUFDestino;
        decimal aliquotaICMSUFDestino;
        decimal valorICMSUFDestino;
        decimal valorICMSUFRemetente;
        decimal percICMSFCPUFDestino;
        decimal valorICMSFCPUFDestino;
        decimal aliquotaInterEnvolvidas;
        decimal percProvICMSInterEstadual;
        decimal base_Calculo_FCP_UF_Destino;
        string cadastro;
        int cadastroID;
        DateTime dataCadastro;


        #endregion

        #region Propriedades

        public long ID { get => iD; set => iD = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NFItenID { get => nFItenID; set => nFItenID = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string Tipo { get => tipo; set => tipo = value; }
        public decimal BaseCalculoICMSUFDestino { get => baseCalculoICMSUFDestino; set => baseCalculoICMSUFDestino = value; }
        public decimal AliquotaICMSUFDestino { get => aliquotaICMSUFDestino; set => aliquotaICMSUFDestino = value; }
        public decimal ValorICMSUFDestino { get => valorICMSUFDestino; set => valorICMSUFDestino = value; }
        public decimal ValorICMSUFRemetente { get => valorICMSUFRemetente; set => valorICMSUFRemetente = value; }
        public decimal PercICMSFCPUFDestino { get => percICMSFCPUFDestino; set => percICMSFCPUFDestino = value; }
        public decimal ValorICMSFCPUFDestino { get => valorICMSFCPUFDestino; set => valorICMSFCPUFDestino = value; }
        public decimal AliquotaInterEnvolvidas { get => aliquotaInterEnvolvidas; set => aliquotaInterEnvolvidas = value; }
        public decimal PercProvICMSInterEstadual { get => percProvICMSInterEstadual; set => percProvICMSInterEstadual = value; }
        public decimal Base_Calculo_FCP_UF_Destino { get => base_Calculo_FCP_UF_Destino; set => base_Calculo_FCP_UF_Destino = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        #endregion

        #region Propriedades Apenas Leitura
        /// <summary>
        /// Uses the same text format as the other records: dd/MM/yyyy HH:mm:ss with 24-hour time
        /// and the current culture's separators.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        #endregion

    }

}
