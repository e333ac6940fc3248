/*
 * Holds one SICI report's data as public fields only, with no methods or checks, so the code that
 * fills it decides what each value means and validates it. Scalar fields carry the reference
 * period, identifiers and decimal totals, while five lists carry per-UF and per-municipality rows
 * typed by the nested classes. None of the lists is created here, so each stays null until a
 * caller assigns it, and readers must check for null before iterating.
 */
using System.Collections.Generic;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122
{
    public class SICI
    {
        /// <summary>
        /// Plain int defaulting to 0; nothing here limits it to a valid month, so callers must set
        /// and check the range themselves.
        /// </summary>
        public int mesReferencia;
        public int anoReferencia;
        public string CodFistel;
        public string Sac;

        public decimal EstruturaCabosPrestadora;
        public decimal EstruturaCabosTerceiros;
        public decimal EstruturaCrescimentoCabosPrestadora;
        public decimal EstruturaCrescimentoCabosTerceiros;
        public decimal EstruturaFibrasPrestadora;
        public decimal EstruturaFibrasTerceiros;
        public decimal EstruturaCrescimentoFibrasPrestadora;
        public decimal EstruturaCrescimentoFibrasTerceiros;

        public decimal FinanceiroPropaganda;
        public decimal FinanceiroEquipamentos;
        public decimal FinanceiroSoftware;
        public decimal FinanceiroPesquisas;
        public decimal FinanceiroServicos;
        public decimal FinanceiroAtendimento;
        public decimal FinanceiroFaturamento;
        public decimal FinanceiroExploracao;
        public decimal FinanceiroProvimento;
        /// <summary>
        /// Stored as its own field rather than computed from the investment fields above, so it
        /// matches their sum only if the filling code keeps them in step.
        /// </summary>
        public decimal FinanceiroTotalInvestimentos;

        public decimal FinanceiroReceitaBruta;
        public decimal FinanceiroReceitaLiquida;
        public decimal FinanceiroDespesasOperacao;
        public decimal FinanceiroDespesasPublicidade;
        public decimal FinanceiroDespesasVendas;
        public decimal FinanceiroDespesasInterconexao;
        /// <summary>
        /// Like the investment total, this is not derived from the expense fields above and can
        /// drift from their sum.
        /// </summary>
        public decimal FinanceiroDespesasTotal;

        /// <summary>
        /// Null until assigned; List&lt;T&gt; accepts repeats, so two entries with the same UF are
        /// not prevented here.
        /// </summary>
        public List<UFPostosTrabalho> UFs;

        public class UFPostosTrabalho
        {
            public string UF;
            public int Contratados;
            public int Tercerizados;
        }

        public List<AcessoMunicipio> AcessosMunicipios;

        public class AcessoMunicipio
        {
            /// <summary>
            /// Nullable, so a row can exist without a municipality code; consumers must handle
            /// null, which is distinct from 0.
            /// </summary>
            public int? CodMunicipio;
            public int QtdeTotalAcessosPF;
            public int QtdeTotalAcessosPJ;
        }

        public List<CapacidadePOP> CapacidadesPOP;

        public class CapacidadePOP
        {
            public int? CodMunicipio;
            public decimal Capacidade;
        }

        public List<QtdeTecnologia> QtdesTecnologia;

        public class QtdeTecnologia
        {
            public int? CodMunicipio;
            /// <summary>
            /// Also null until assigned, so each QtdeTecnologia row needs its own list before any
            /// Tecnologia is added.
            /// </summary>
            public List<Tecnologia> TEC;

            public class Tecnologia
            {
                /// <summary>
                /// Initialized to an empty string so a new Tecnologia has a non-null Tipo even when
                /// it is never set.
                /// </summary>
                public string Tipo = "";
                public decimal CapacidadePOP;
                public int MenorIgual512KB;
                public int Maior512KB;
                public int Menor2MB;
                public int Maior2MBMenorIgual12MB;
                public int Maior12MBMenorIgual34MB;
                public int Maior34MB;
            }
        }

        public List<PrecoMedio> PrecosMedios;

        public class PrecoMedio
        {
            public string UF;
            public decimal PrecoMedioMenorIgual512k;
            public decimal PrecoMedio512kentre2m;
            public decimal PrecoMedio2mentre12m;
            public decimal PrecoMedio12mentre34m;
            public decimal PrecoMedioMaior34m;

            public decimal PrecoMedioMenorIgual512kPJ;
            public decimal PrecoMedio512kentre2mPJ;
            public decimal PrecoMedio2mentre12mPJ;
            public decimal PrecoMedio12mentre34mPJ;
            public decimal PrecoMedioMaior34mPJ;
        }

        public List<PrecoMedioDedicado> PrecosMediosDedicados;

        public class PrecoMedioDedicado
        {
            public string UF;
            public decimal PrecoMenor1mNaoDedicadoPF;
            public decimal PrecoMenor1mDedicadoPF;
            public decimal PrecoMaior1mNaoDedicadoPF;
            public decimal PrecoMaior1mDedicadoPF;

            public decimal PrecoMenor1mNaoDedicadoPJ;
            public decimal PrecoMenor1mDedicadoPJ;
            public decimal PrecoMaior1mNaoDedicadoPJ;
            public decimal PrecoMaior1mDedicadoPJ;
        }
    }
}
