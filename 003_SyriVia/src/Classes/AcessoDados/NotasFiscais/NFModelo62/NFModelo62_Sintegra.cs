using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Record for a monthly Sintegra file, with the same shape as the SICI record plus Status and
    /// NomeResponsavel.
    /// </summary>
    public class NFModelo62_Sintegra
    {
        #region Campos

        private Int32 sintegraID;
        /// <summary>
        /// Incremental Automatico
        /// </summary>
        public Int32 SintegraID
        {
            get { return sintegraID; }
            set { sintegraID = value; }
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
        /// Descrição: Arquivo Sintegra -  Ref.: Mes/Ano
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

        /// <summary>
        /// Only "Normal" is assumed as a default, and only in Descricao_Completa. The stored value
        /// is never checked against the two documented options.
        /// </summary>
        private String status;
        /// <summary>
        /// Normal ou Retificado
        /// </summary>
        public String Status
        {
            get { return status; }
            set { status = value; }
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

        private String nomeResponsavel;
        /// <summary>
        /// Nome do Responsavel que pegou o XML na SEFAZ PR
        /// </summary>
        public String NomeResponsavel
        {
            get { return nomeResponsavel; }
            set { nomeResponsavel = value; }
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

        private String cancelador;
        /// <summary>
        /// Nome do usuario que cancelou
        /// </summary>
        public String Cancelador
        {
            get { return cancelador; }
            set { cancelador = value; }
        }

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
            // An empty string stands for "not approved yet", so callers cannot tell a null date
            // from a blank one.
            get { return dataAprovada == null ? "" : dataAprovada.Value.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Data formatada no padrão brasileiro
        /// </summary>
        public String DataCancelada_Str
        {
            get { return dataCancelado == null ? "" : dataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Propriedade retorna o mês por extenso baseando-se na propriedade Mes.
        /// </summary>
        public String Mes_Str
        {
            get
            {
                String _r = "";

                // A null month returns an empty string here, unlike the SICI class, where it falls
                // through to "Janeiro".
                if (mes == null)
                    return _r;

                switch (mes.Value)
                {
                    case 1:
                        _r = "Janeiro";
                        break;
                    case 2:
                        _r = "Fevereiro";
                        break;
                    case 3:
                        // Spelled without the cedilla, unlike the SICI class, so identical months
                        // yield different strings across the two reports.
                        _r = "Marco";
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
                    // Months outside 1 to 12, zero included, still read as "Janeiro".
                    default:
                        _r = "Janeiro";
                        break;
                }

                return _r;
            }
        }

        /// <summary>
        /// Retorna um texto representando a Descrição CAMPO Descrição:
        /// Arquivo Sintegra Ref.: MES/ANO
        /// </summary>
        public String Descricao_Completa
        { get { return "Arquivo Sintegra Ref.:" + (Mes < 10 ? "0" + Mes.ToString() : Mes.ToString()) + "/" + Ano.ToString() + " - Status: " + (Status ?? "Normal"); } }

        #endregion
    }
}
