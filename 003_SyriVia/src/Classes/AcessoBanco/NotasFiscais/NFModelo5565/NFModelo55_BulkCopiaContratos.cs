using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Opções para a copia bulk de contratos/NFSe Modelo 55.
    /// </summary>
    public sealed class OpcoesCopiaBulkNFModelo55
    {
        /// <summary>
        /// Identificador da operação.
        /// </summary>
        public Guid OperacaoID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Se true, cada nova NF será liberada para envio.
        /// </summary>
        public bool LiberarEnvio { get; set; }

        /// <summary>
        /// Indica se a tributação IBS/CBS é permitida na cópia.
        /// </summary>
        public bool? PermitirIbsCbs { get; set; }
    }

    /// <summary>
    /// Resultado de uma NF copiada.
    /// </summary>
    public sealed class NotaCopiadaNFModelo55
    {
        /// <summary>
        /// The Origem fields point to the source invoice and the Novo fields to the copy created
        /// from it.
        /// </summary>
        public Guid GuidOrigem { get; set; }
        public Guid GuidNovo { get; set; }

        public long NotaFiscalIDOrigem { get; set; }
        public long NotaFiscalIDNovo { get; set; }

        public int Numero { get; set; }
    }

    /// <summary>
    /// Reports how far the bulk copy has got. Processadas counts invoices done out of Total.
    /// </summary>
    public sealed class ProgressoCopiaBulkNFModelo55
    {
        public int Percentual { get; set; }
        public string Etapa { get; set; }

        public int Processadas { get; set; }
        public int Total { get; set; }
    }

    /// <summary>
    /// Cancelada is kept apart from Success so that a cancelled run can be told apart from a failed
    /// one. Notas starts empty and is never null.
    /// </summary>
    public sealed class ResultadoCopiaBulkNFModelo55
    {
        public bool Success { get; set; }
        public bool Cancelada { get; set; }
        public string Mensagem { get; set; }

        public Guid OperacaoID { get; set; }

        public List<NotaCopiadaNFModelo55> Notas { get; set; } = new List<NotaCopiadaNFModelo55>();
    }

}
