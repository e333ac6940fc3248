using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Record for a monthly SICI file: period, stored content or path, who generated it, and the
    /// approval and cancellation state, plus display helpers.
    /// </summary>
    public class NFModelo62_SICI
    {
        #region Campos

        private Int32 siciID;
        /// <summary>
        /// Incremental Automatico
        /// </summary>
        public Int32 SICIID
        {
            get { return siciID; }
            set { siciID = value; }
        }

        private Guid? guid;
        /// <summary>
        /// Indice de relvamento em txt.
        /// </summary>
        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        private Int32 empresaID;
        /// <summary>
        /// Codigo do emitente(Empresa)
        /// </summary>
        public Int32 EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        private String descricao;
        /// <summary>
        /// Descrição: Arquivo SICI -  Ref.: Mes/Ano
        /// </summary>
        public String Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }

        private Int32? ano;
        /// <summary>
        /// Apenas 4(Quatro) digitos: exemplo 2022
        /// </summary>
        public Int32? Ano
        {
            get { return ano; }
            set { ano = value; }
        }

        private Int32? mes;
        /// <summary>
        /// Valores Possiveis:
        /// 1 a 12 meses
        /// </summary>
        public Int32? Mes
        {
            get { return mes; }
            set { mes = value; }
        }

        private String nomeArquivo;
        /// <summary>
        /// Nome fisico do arquivo.
        /// </summary>
        public String NomeArquivo
        {
            get { return nomeArquivo; }
            set { nomeArquivo = value; }
        }

        private String caminhoArquivo;
        /// <summary>
        /// Caminho fisico onde esta armazenado o arquivo.
        /// Auxiliar.
        /// </summary>
        public String CaminhoArquivo
        {
            get { return caminhoArquivo; }
            set { caminhoArquivo = value; }
        }

        private String arquivo;
        /// <summary>
        /// Sobe estou subindo o XML em TXT para armazenar no campo.
        /// Caso use a propriedade CaminhoArquivo o caminho não será armazenado no campo de TXT. Levar em consideração.
        /// </summary>
        public String Arquivo
        {
            get { return arquivo; }
            set { arquivo = value; }
        }

        private String cadastro;
        /// <summary>
        /// Campo Auxiliar.
        /// Nome do usuario
        /// </summary>
        public String Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        private Int32 cadastroID;
        /// <summary>
        /// Codigo do usuario
        /// </summary>
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private DateTime dataCadastro;
        /// <summary>
        /// Data do Cadastro
        /// </summary>
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        /// <summary>
        /// Cancelado, CanceladoID and DataCancelado are set separately, and nothing here keeps them
        /// consistent with each other.
        /// </summary>
        private Boolean cancelado;
        /// <summary>
        /// Cancelado: True ou False
        /// </summary>
        public Boolean Cancelado
        {
            get { return cancelado; }
            set { cancelado = value; }
        }

        private Int32? canceladoID;
        /// <summary>
        /// Código do usuario que cancelou
        /// </summary>
        public Int32? CanceladoID
        {
            get { return canceladoID; }
            set { canceladoID = value; }
        }

        private DateTime? dataCancelado;
        /// <summary>
        /// Data do cancelamento
        /// </summary>
        public DateTime? DataCancelado
        {
            get { return dataCancelado; }
            set { dataCancelado = value; }
        }

        /// <summary>
        /// Aprovada and its user and date fields are likewise independent, so a record can be
        /// approved with a null AprovadaID or DataAprovada.
        /// </summary>
        private Boolean aprovada;
        /// <summary>
        /// Será aberto uma tela pré-apresentando as NF daquele mês que não esão com este campo como APROVADO.
        /// </summary>
        public Boolean Aprovada
        {
            get { return aprovada; }
            set { aprovada = value; }
        }
        
        private Int32? aprovadaID;
        /// <summary>
        /// Codigo do usuario que Aprovou.
        /// </summary>
        public Int32? AprovadaID
        {
            get { return aprovadaID; }
            set { aprovadaID = value; }
        }

        private DateTime? dataAprovada;
        /// <summary>
        /// Data da aprovação
        /// </summary>
        public DateTime? DataAprovada
        {
            get { return dataAprovada; }
            set { dataAprovada = value; }
        }

        #endregion

        #region Campos Auxiliares

        /// <summary>
        /// Retorna a Data formatada no padrão brasileiro
        /// </summary>
        public String GeradoEm { get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }

        /// <summary>
        /// Retorna o Nome do usuario
        /// </summary>
        public String GeradoPor { get { return cadastro; } }

        /// <summary>
        /// Data formatada no padrão brasileiro
        /// </summary>
        public String DataAprovada_Str
        {
            // A null approval date gives an empty string and never throws; the format string is
            // fixed, so the digits do not depend on culture.
            get { return dataAprovada == null ? "" : dataAprovada.Value.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Data formatada no padrão brasileiro
        /// </summary>
        public String DataCancelada_Str
        {
            // Same rule as DataAprovada_Str, applied to the cancellation date.
            get { return dataCancelado == null ? "" : dataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Retorna um texto representando a Descrição CAMPO Descrição:
        /// Arquivo SICI Ref.: MES/ANO
        /// </summary>
        public String Descricao_Completa
        {
            get
            {
                // Mes and Ano are nullable, so a null month fails the "< 10" test and adds no
                // zero, and a null month or year prints as an empty string, giving "Arquivo SICI
                // Ref.:/" when both are missing. A month of 3 and a year of 2022 give "Arquivo
                // SICI Ref.:03/2022", with no space after the colon.
                return "Arquivo SICI Ref.:" + (Mes < 10 ? "0" + Mes.ToString() : Mes.ToString()) + "/" + Ano.ToString();
            }
        }

        /// <summary>
        /// Propriedade retorna o mês por extenso baseando-se na propriedade Mes.
        /// </summary>
        public String Mes_Str
        {
            get
            {
                String _r = "";

                // There is no null check here, unlike the Sintegra version, so a null Mes falls to
                // the default branch and reads as "Janeiro".
                switch (Mes)
                {
                    case 1:
                        _r = "Janeiro";
                        break;
                    case 2:
                        _r = "Fevereiro";
                        break;
                    case 3:
                        // This spelling keeps the cedilla, while the Sintegra class spells it
                        // without the accent; screens that compare the two texts will not match.
                        _r = "Março";
                        break;
                    case 4:
                        _r = "Abril";
                        break;
                    case 5:
                        _r = "Maio";
                        break;
                    case 6:
                        _r = "Junho";
                        break;
                    case 7:
                        _r = "Julho";
                        break;
                    case 8:
                        _r = "Agosto";
                        break;
                    case 9:
                        _r = "Setembro";
                        break;
                    case 10:
                        _r = "Outubro";
                        break;
                    case 11:
                        _r = "Novembro";
                        break;
                    case 12:
                        _r = "Dezembro";
                        break;
                    // Any value outside 1 to 12, including zero, negative numbers and null, is
                    // shown as "Janeiro" and not as an empty string.
                    default:
                        _r = "Janeiro";
                        break;
                }

                return _r;
            }
        }

        #endregion
    }
}
