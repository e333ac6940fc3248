/*
 * Holds settable options for a bulk copy of model 62 notes, with no logic or validation of its
 * own. It names the operation, company, registration, environment, series and starting number,
 * emission data and several optional changes. The five date groups (due date, start of use, end of
 * use, contract start, contract end) share one shape: an Alterar flag, an integer mode, a full
 * nullable date and nullable month and year.
 */
using System;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public sealed class OpcoesCopiaBulkNFModelo62
    {
        public Guid OperacaoID { get; set; }
        public int EmpresaID { get; set; }

        public Empresas EmpresaAtual { get; set; }
        public bool MunicipioFatoGeradorEmitente { get; set; }

        public int CadastroID { get; set; }
        public int TipoAmbiente { get; set; }

        /// <summary>
        /// Serie and NumeroInicial are nullable, so a caller can leave them unset.
        /// </summary>
        public int? Serie { get; set; }
        public int? NumeroInicial { get; set; }

        public DateTime DataEmissao { get; set; }
        public DateTime? DataSaidaOuEntrada { get; set; }
        public bool PermitirIbsCbs { get; set; }
        public bool LiberarEnvio { get; set; }

        /// <summary>
        /// Nothing here checks that the mode matches whether the date or the month/year values are
        /// filled.
        /// </summary>
        public bool AlterarDataVencimento { get; set; }
        public int ModoDataVencimento { get; set; }
        public DateTime? DataVencimento { get; set; }
        public int? MesVencimento { get; set; }
        public int? AnoVencimento { get; set; }

        public bool AlterarDataInicioUso { get; set; }
        public int ModoDataInicioUso { get; set; }
        public DateTime? DataInicioUso { get; set; }
        public int? MesInicioUso { get; set; }
        public int? AnoInicioUso { get; set; }

        public bool AlterarDataFimUso { get; set; }
        public int ModoDataFimUso { get; set; }
        public DateTime? DataFimUso { get; set; }
        public int? MesFimUso { get; set; }
        public int? AnoFimUso { get; set; }

        public bool AlterarDataInicialContrato { get; set; }
        public int ModoDataInicialContrato { get; set; }
        public DateTime? DataInicialContrato { get; set; }
        public int? MesInicialContrato { get; set; }
        public int? AnoInicialContrato { get; set; }

        public bool AlterarDataFinalContrato { get; set; }
        public int ModoDataFinalContrato { get; set; }
        public DateTime? DataFinalContrato { get; set; }
        public int? MesFinalContrato { get; set; }
        public int? AnoFinalContrato { get; set; }
        /// <summary>
        /// DataFinalContratoEmBranco is a separate flag from the contract end group's own Alterar
        /// flag and values.
        /// </summary>
        public bool DataFinalContratoEmBranco { get; set; }
        /// <summary>
        /// The billing month/year change carries its value as a string, not as separate month and
        /// year numbers.
        /// </summary>
        public bool AlterarMesAnoFatura { get; set; }
        public string CompetenciaFaturamento { get; set; }

        /// <summary>
        /// TipoObservacao is a plain integer.
        /// </summary>
        public bool AlterarObservacao { get; set; }
        public int TipoObservacao { get; set; }
        public string Observacao { get; set; }
    }
}
