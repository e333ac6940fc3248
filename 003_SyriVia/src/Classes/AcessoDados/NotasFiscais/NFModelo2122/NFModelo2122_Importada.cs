/*
 * Holds one imported invoice record as a mutable set of customer, address, dating, cancellation
 * and tax-report fields, with its item rows in two lists of NFModelo2122_Importada_Itens. Callers
 * fill it through setters, and nothing here checks the values or keeps them consistent with one
 * another. The read-only properties turn stored values into display text: dates as day/month/year,
 * the total as Brazilian currency, the address as one line, and three codes as Portuguese labels.
 * Those getters compute on each read and cache nothing, so they reflect the field values at the
 * moment they are read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    /// <summary>
    /// There is no constructor, so reference fields start null, numeric fields 0, bools false and
    /// DateTime fields DateTime.MinValue. Both item lists also stay null until a caller assigns
    /// them.
    /// </summary>
    public class NFModelo2122_Importada
    {
        /// <summary>
        /// This key is non-nullable, so an unsaved record reads 0. The item class has a
        /// NotaFiscalID of the same Int64 type, but nullable there.
        /// </summary>
        private Int64 notaFiscalID;
        private Int64 nfitenid;
        /// <summary>
        /// This is nullable here, so an unset value reads null. The item class stores a
        /// non-nullable Guid, and the nested NFModelo2122_GUID_Modelo holds GUID as a string.
        /// </summary>
        private Guid? guid;
        private int empresaID;
        private Int64? id;
        private Int64? idGARMELIXSyncNFe;
        private String razaoSocial;
        private String endereco;
        private String numero;
        private String complemento;
        private String bairro;
        private String cidade;
        private String estado;
        private String cep;
        private String cnpjcpf;
        private String ierg;
        /// <summary>
        /// The due day is kept as text and is never parsed in this class, so any string is
        /// accepted.
        /// </summary>
        private String diaVencimento;
        private String modelo;
        private String cfop;
        private String telefone;
        private String email;
        private String codigoConsumidor;
        /// <summary>
        /// TipoAssinanteStr and TipoUtilizacaoStr read these two codes. Null, or any value outside
        /// 1 to 6, falls to their default label.
        /// </summary>
        private Int32? tipoAssinante;
        private Int32? tipoUtilizacao;
        private DateTime? dataEmissao;
        private DateTime? dataPrestacao;
        /// <summary>
        /// Only stored. No getter here reads it, so DataPrestacao_Str and DataPrestacaoFinal_Str
        /// both format their dates whatever this flag holds.
        /// </summary>
        private bool dataPrestacaoInicialFinal;
        private Int32? numeroNF;
        private String serie;
        private String observacao;
        private String cadastro;
        private int cadastroID;
        /// <summary>
        /// This is non-nullable and is the only input to GeradoEm. If it is never set, GeradoEm
        /// prints 01/01/0001 00:00:00.
        /// </summary>
        private DateTime dataCadastro;
        private Int32? canceladoID;
        /// <summary>
        /// DataCancelada_Str looks only at dataCancelado and never at this flag. A record marked
        /// cancelled with no date therefore shows an empty cancellation text.
        /// </summary>
        private Boolean? cancelado;
        private DateTime? dataCancelado;
        private String cancelador;
        /// <summary>
        /// The _Normal/_Substituta pairs for remessa, SPED, Sintegra, DICI and SICI are separate
        /// nullable ints. Nothing here requires one of a pair to be set before, instead of, or
        /// together with the other.
        /// </summary>
        private Int32? remessaId_Normal;
        private Int32? remessaId_Substituta;
        private Int32? spedID_Normal;
        private Int32? spedID_Substituta;
        private String discriminacaoServicosNF21;
        private bool discriminacaoServicosPadrao;
        /// <summary>
        /// TipoCliente_Str matches this text exactly against two-digit codes. Values such as "1" or
        /// " 01" do not match and produce an empty label.
        /// </summary>
        private string tipoCliente;
        private string municipioCodIBGE;
        private bool municipioVerificado;
        private string codOperacao;
        private Int32? sintegraID_Normal;
        private Int32? sintegraID_Substituta;
        private string guidTorveDor;
        private Int32? diciID_Normal;
        private Int32? diciID_Substituta;

        private Int32? siciID_Normal;
        private Int32? siciID_Substituta;
        private DateTime? dataPrestacaoFinal;
        /// <summary>
        /// This stored value is not summed from the item lists. Total_Str formats whatever was
        /// assigned here.
        /// </summary>
        private decimal total;
        private decimal aliq;
        /// <summary>
        /// Month and year are plain ints with no range check. Both read 0 until a caller sets them.
        /// </summary>
        private Int32 mes;
        private Int32 ano;
        private String tipoEmpresa;
        private String descricaoServico;
        private Int64 pessoaID;
        private int naturezaID;
        private string codigoMunicipio;
        private string notasAntigas;

        /// <summary>
        /// Each accessor from here to Ano reads or writes its field directly, with no validation or
        /// trimming. Nulls, empty strings and out-of-range numbers pass through unchanged.
        /// </summary>
        public Int64 NotaFiscalID { get { return this.notaFiscalID; } set { this.notaFiscalID = value; } }
        public Int64 NFItenID { get { return this.nfitenid; } set { this.nfitenid = value; } }
        public Guid? GUID { get { return this.guid; } set { this.guid = value; } }
        public int EmpresaID { get { return this.empresaID; } set { this.empresaID = value; } }
        public Int64? ID { get { return this.id; } set { this.id = value; } }
        /// <summary>
        /// The property name differs from its backing field idGARMELIXSyncNFe. Search for both
        /// names when tracing this value.
        /// </summary>
        public Int64? IDVSCOMSyncNFe { get { return this.idGARMELIXSyncNFe; } set { this.idGARMELIXSyncNFe = value; } }
        public string RazaoSocial { get { return this.razaoSocial; } set { this.razaoSocial = value; } }
        public string Endereco { get { return this.endereco; } set { this.endereco = value; } }
        public string Numero { get { return this.numero; } set { this.numero = value; } }
        public string Complemento { get { return this.complemento; } set { this.complemento = value; } }
        public string Bairro { get { return this.bairro; } set { this.bairro = value; } }
        public string Cidade { get { return this.cidade; } set { this.cidade = value; } }
        public string Estado { get { return this.estado; } set { this.estado = value; } }
        public string CEP { get { return this.cep; } set { this.cep = value; } }
        public string CNPJCPF { get { return this.cnpjcpf; } set { this.cnpjcpf = value; } }
        public string IERG { get { return this.ierg; } set { this.ierg = value; } }
        public string DiaVencimento { get { return this.diaVencimento; } set { this.diaVencimento = value; } }
        public string Modelo { get { return this.modelo; } set { this.modelo = value; } }
        public string CFOP { get { return this.cfop; } set { this.cfop = value; } }
        public string Telefone { get { return this.telefone; } set { this.telefone = value; } }
        public string Email { get { return this.email; } set { this.email = value; } }
        public string CodigoConsumidor { get { return this.codigoConsumidor; } set { this.codigoConsumidor = value; } }
        public Int32? TipoAssinante { get { return this.tipoAssinante; } set { this.tipoAssinante = value; } }
        public Int32? TipoUtilizacao { get { return this.tipoUtilizacao; } set { this.tipoUtilizacao = value; } }
        public DateTime? DataEmissao { get { return this.dataEmissao; } set { this.dataEmissao = value; } }
        public DateTime? DataPrestacao { get { return this.dataPrestacao; } set { this.dataPrestacao = value; } }
        public bool DataPrestacaoInicialFinal { get { return this.dataPrestacaoInicialFinal; } set { this.dataPrestacaoInicialFinal = value; } }
        public Int32? NumeroNF { get { return this.numeroNF; } set { this.numeroNF = value; } }
        public string Serie { get { return this.serie; } set { this.serie = value; } }
        public string Observacao { get { return this.observacao; } set { this.observacao = value; } }
        public string Cadastro { get { return this.cadastro; } set { this.cadastro = value; } }
        public int  CadastroID { get { return this.cadastroID; } set { this.cadastroID = value; } }
        public DateTime DataCadastro { get { return this.dataCadastro; } set { this.dataCadastro = value; } }
        public Int32? CanceladoID { get { return this.canceladoID; } set { this.canceladoID = value; } }
        public Boolean? Cancelado { get { return this.cancelado; } set { this.cancelado = value; } }
        public DateTime? DataCancelado { get { return this.dataCancelado; } set { this.dataCancelado = value; } }
        public string Cancelador { get { return this.cancelador; } set { this.cancelador = value; } }
        public Int32? RemessaId_Normal { get { return this.remessaId_Normal; } set { this.remessaId_Normal = value; } }
        public Int32? RemessaId_Substituta { get { return this.remessaId_Substituta; } set { this.remessaId_Substituta = value; } }
        public Int32? SPEDID_Normal { get { return this.spedID_Normal; } set { this.spedID_Normal = value; } }
        public Int32? SPEDID_Substituta { get { return this.spedID_Substituta; } set { this.spedID_Substituta = value; } }
        public string DiscriminacaoServicosNF21 { get { return this.discriminacaoServicosNF21; } set { this.discriminacaoServicosNF21 = value; } }
        public bool DiscriminacaoServicosPadrao { get { return this.discriminacaoServicosPadrao; } set { this.discriminacaoServicosPadrao = value; } }
        public string TipoCliente { get { return this.tipoCliente; } set { this.tipoCliente = value; } }
        public string MunicipioCodIBGE { get { return this.municipioCodIBGE; } set { this.municipioCodIBGE = value; } }
        public bool MunicipioVerificado { get { return this.municipioVerificado; } set { this.municipioVerificado = value; } }
        public string CodOperacao { get { return this.codOperacao; } set { this.codOperacao = value; } }
        public Int32? SintegraID_Normal { get { return this.sintegraID_Normal; } set { this.sintegraID_Normal = value; } }
        public Int32? SintegraID_Substituta { get { return this.sintegraID_Substituta; } set { this.sintegraID_Substituta = value; } }
        public string GUIDTorveDor { get { return this.guidTorveDor; } set { this.guidTorveDor = value; } }
        public Int32? DICIID_Normal { get { return this.diciID_Normal; } set { this.diciID_Normal = value; } }
        public Int32? DICIID_Substituta { get { return this.diciID_Substituta; } set { this.diciID_Substituta = value; } }
        public Int32? SICIID_Normal { get { return this.siciID_Normal; } set { this.siciID_Normal = value; } }
        public Int32? SICIID_Substituta { get { return this.siciID_Substituta; } set { this.siciID_Substituta = value; } }
        public DateTime? DataPrestacaoFinal { get { return this.dataPrestacaoFinal; } set { this.dataPrestacaoFinal = value; } }
        public decimal Total { get { return this.total; } set { this.total = value; } }
        public decimal Aliq { get { return this.aliq; } set { this.aliq = value; } }
        public Int32 Mes { get { return this.mes; } set { this.mes = value; } }
        public Int32 Ano { get { return this.ano; } set { this.ano = value; } }

        // Campos Derivados / Calculados
        public string GeradoEm { get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        /// <summary>
        /// Returns the same text as Cadastro, read-only.
        /// </summary>
        public string GeradoPor { get { return this.cadastro; } }
        /// <summary>
        /// Convert.ToDateTime turns a null into DateTime.MinValue, so an unset date prints
        /// 01/01/0001 rather than an empty string. The next two properties behave the same way. No
        /// culture is passed, so "/" in the pattern becomes the current culture's date separator.
        /// </summary>
        public string DataEmissao_Str { get { return Convert.ToDateTime(this.dataEmissao).ToString("dd/MM/yyyy"); } }
        public string DataPrestacao_Str { get { return Convert.ToDateTime(this.dataPrestacao).ToString("dd/MM/yyyy"); } }
        public string DataPrestacaoFinal_Str { get { return Convert.ToDateTime(this.dataPrestacaoFinal).ToString("dd/MM/yyyy"); } }
        /// <summary>
        /// The time part is kept here, unlike the other date texts. An uncancelled record shows an
        /// empty string.
        /// </summary>
        public string DataCancelada_Str { get { return this.dataCancelado.HasValue ? this.dataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty; } }
        /// <summary>
        /// A new pt-BR culture is built on each read. It puts the real symbol in front, dots
        /// between thousands and a comma before decimals, so 1234.5 renders roughly as R$ 1.234,50.
        /// </summary>
        public string Total_Str { get { return this.total.ToString("C", new System.Globalization.CultureInfo("pt-BR")); } }
        public string TipoEmpresa { get { return this.tipoEmpresa; } set { this.tipoEmpresa = value; } }
        public string DescricaoServico { get { return this.descricaoServico; } set { this.descricaoServico = value; } }
        /// <summary>
        /// Joins the parts with fixed separators. A null or empty Complemento is dropped together
        /// with its comma. Other null parts concatenate as empty text but keep their separators.
        /// Example: Endereco "E", Numero "N", Complemento "", Bairro "B", Cidade "C", Estado "UF",
        /// CEP "Z" give "E, Nº N, B, C - UF, CEP:Z".
        /// </summary>
        public String LogradouroCompleto { get { return Endereco + ", Nº " + Numero + ", " + (!String.IsNullOrEmpty(Complemento) ? Complemento + ", " : "") + Bairro + ", " + Cidade + " - " + Estado + ", CEP:" + CEP; } }
        public string TipoCliente_Str
        {
            get
            {
                // Matching is exact and case-sensitive on the stored text. For example, "02"
                // yields "Industrial", while null or any code missing from the list yields an
                // empty string rather than a placeholder label.
                switch (tipoCliente)
                {
                    case "01":
                        return "Comercial";
                    case "02":
                        return "Industrial";
                    case "03":
                        return "Residencial/Pessoa Física";
                    case "04":
                        return "Produtor Rural";
                    case "05":
                        return "Órgão da administração pública estadual direta e suas fundações e autarquias (Convênio ICMS 107/95)";
                    case "06":
                        return "Prestador de serviço de telecomunicação (Convênio ICMS 17/13)";
                    case "07":
                        return "Missões Diplomáticas, Repartições Consulares e Organismos Internacionais (Convênio ICMS 158/94)";
                    case "08":
                        return "Igrejas e Templos de qualquer natureza";
                    case "99":
                        return "Outros não especificados anteriormente";
                    default:
                        return "";
                }
            }
        }
        public string TipoAssinanteStr
        {
            get
            {
                String tpAssinante = "";
                // A nullable int switch: for example, 2 gives "Poder Público". Null, 0 and
                // anything outside 1 to 6 give "Não possui", unlike TipoCliente_Str, which returns
                // an empty string.
                switch (this.tipoAssinante)
                {
                    case 1:
                        tpAssinante = "Comercial/Industrial";
                        break;
                    case 2:
                        tpAssinante = "Poder Público";
                        break;
                    case 3:
                        tpAssinante = "Residencial/Pessoa Física";
                        break;
                    case 4:
                        tpAssinante = "Público";
                        break;
                    case 5:
                        tpAssinante = "Semi-Público";
                        break;
                    case 6:
                        tpAssinante = "Outros";
                        break;
                    default:
                        tpAssinante = "Não possui";
                        break;
                }

                return tpAssinante;
            }
        }
        public string TipoUtilizacaoStr
        {
            get
            {
                String tpUtilizacaoStr = "";

                // Works like TipoAssinanteStr but with its own label set: for example, 4 gives
                // "Provimento de acesso à Internet". Null or any value outside 1 to 6 gives "Não
                // possui".
                switch (this.tipoUtilizacao)
                {
                    case 1:
                        tpUtilizacaoStr = "Telefonia";
                        break;
                    case 2:
                        tpUtilizacaoStr = "Comunicação de Dados";
                        break;
                    case 3:
                        tpUtilizacaoStr = "TV por Assinatura";
                        break;
                    case 4:
                        tpUtilizacaoStr = "Provimento de acesso à Internet";
                        break;
                    case 5:
                        tpUtilizacaoStr = "Multimídia";
                        break;
                    case 6:
                        tpUtilizacaoStr = "Outros";
                        break;
                    default:
                        tpUtilizacaoStr = "Não possui";
                        break;
                }

                return tpUtilizacaoStr;
            }
        }
        /// <summary>
        /// Stays null until a caller assigns a list, so iterating it on a fresh instance throws.
        /// </summary>
        public List<NFModelo2122_Importada_Itens> NotaFiscalItem { get; set; }
        /// <summary>
        /// This is a second list of the same item type, kept apart from NotaFiscalItem. Nothing in
        /// this class moves items between the two lists or keeps them disjoint.
        /// </summary>
        public List<NFModelo2122_Importada_Itens> DeletingItens { get; set; }
      
        /// <summary>
        /// This is long here, while NFModelo2122_Insert.PessoaID is Int32, so copying between them
        /// needs an explicit conversion.
        /// </summary>
        public long PessoaID
        {
            get { return pessoaID; }
            set { pessoaID = value; }
        }

        public int NaturezaID
        {
            get { return naturezaID; }
            set { naturezaID = value; }
        }

        public string CodigoMunicipio
        {
            get { return codigoMunicipio; }
            set { codigoMunicipio = value; }
        }

        public string NotasAntigas
        {
            get { return notasAntigas; }
            set { notasAntigas = value; }
        }
        /// <summary>
        /// A nested pair of strings, referenced from outside as
        /// NFModelo2122_Importada.NFModelo2122_GUID_Modelo. Its GUID is text, so callers must parse
        /// it to compare it with the outer Guid? field.
        /// </summary>
        public class NFModelo2122_GUID_Modelo
        {
            public string GUID { get; set; }
            public string Modelo { get; set; }
        }

    }
}
