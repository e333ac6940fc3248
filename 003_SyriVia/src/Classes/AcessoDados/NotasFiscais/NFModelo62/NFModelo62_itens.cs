/*
 * Models one Modelo 62 invoice item with its identification, quantities and values, a set of
 * *Liberado flags, and child tax objects for ICMS, interstate ICMS, PIS/COFINS, IBS/CBS,
 * FUST/FUNTTEL, RetTrib and DICI. The constructor creates every child, so a fresh item has empty
 * objects and lists rather than null ones. PIS and COFINS live as entries in one list keyed by
 * their Tipo text. GetPisCofins looks an entry up after trimming and upper-casing the type.
 * SetPisCofins updates or appends the entry, stamps it with the item's IDs and re-sorts the list
 * so PIS comes before COFINS.
 */
using SyriVia.Enuns;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    #region itens
    public class NFModelo62_Itens
    {
        #region Exemplo
        //<det nItem="1">
        //<serv CFOP="5307" cCred="1.08.08.002">
        //<xDescServ>Serviço de Telecom Aluguel (Incorpórea) - P&P TE Quad. -  1</xDescServ>
        //<vServ>1331.41</ vServ>
        //<vDesto>212.08</ vDesto>
        //<vAcess>3419.66</ vAcess>
        //<uMed>1</ uMed>
        //<qFornecida>0.00</ qFornecida>
        //<cLocAnterior />
        //<uMedIU>1</ uMedIU>
        //<qFornIU>1.00</ qFornIU>
        //<cLocAnterIU />
        //<ICMS>
        // <CST>90</CST>
        // <vBC>3114.74</vBC>
        // <pICMS>25.00</pICMS>
        // <vICMS>600.00</vICMS>
        // <dVencICMS>07-04-2021</dVencICMS>
        //</ICMS>
        //<PIS>
        //<CST>49</CST>
        //<qBCProd>0.00</qBCProd>
        //<vAliqProd>0.00</vAliqProd>
        //<vPIS>0.00</vPIS>
        //</ PIS>
        //<COFINS>
        //<CST>49</ CST>
        //<qBCProd>0.00</ qBCProd>
        //<vAliqProd>0.00</ vAliqProd>
        //<vCOFINS>0.00</ vCOFINS>
        //</ COFINS>
        //</ serv>
        //</ det>

        //<det nItem="2">
        //<serv CFOP="5307">
        //<CLASS_CONS>1200107</CLASS_CONS>
        //<xDescServ>Serviço de Telecom - VALORES IRREGULARIDADES</xDescServ>
        //<qFornecida>0.00</qFornecida>
        //<vServ>-3419.66</vServ>
        //<vAcess>-3419.66</vAcess>
        //<ICMS>
        // <CST>90</CST>
        // <vBC>-3114.74</vBC>
        // <pICMS>25.00</pICMS>
        // <vICMS>-600.00</vICMS>
        // <vICMSOutraUF>-0.00</vICMSOutraUF>
        //</ICMS>
        //<PIS>
        //<CST>49</ CST>
        //<qBCProd>0.00</ qBCProd>
        //<vAliqProd>0.00</ vAliqProd>
        //<vPIS>-0.00</ vPIS>
        //</ PIS>
        //<COFINS>
        //<CST>49</ CST>
        //<qBCProd>0.00</ qBCProd>
        //<vAliqProd>0.00</ vAliqProd>
        //<vCOFINS>-0.00</ vCOFINS>
        //</ COFINS>
        //</ serv>
        //</ det>
        #endregion

        #region atributos

        public long NFItenID { get => nFItenID; set => nFItenID = value; } //ID do item da NF
        /// <summary>
        /// SetPisCofins copies this value and NFItenID into the entry at call time. An entry
        /// written before the IDs are known keeps the old values until it is set again.
        /// </summary>
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string IDIntegracaoNota { get; set; }
        public string IDIntegracaoItem { get; set; }
        public string Codigo { get => codigo; set => codigo = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        public string CNPJLD { get => cnpjld; set => cnpjld = value; }
        public string CodigoClassificacao { get => codigoClassificacao; set => codigoClassificacao = value; }
        public int CFOP { get => cFOP; set => cFOP = value; }
        public decimal ValorUnitTrib { get => valorUnitTrib; set => valorUnitTrib = value; }
        public decimal Desconto { get => desconto; set => desconto = value; }
        public decimal Outro { get => outro; set => outro = value; }
        /// <summary>
        /// The type is an enum, and the field initialiser new() gives the enum's zero value.
        /// </summary>
        public eUnidadeModelo62 Unidade { get => unidade; set => unidade = value; }
        public decimal QuantidadeFat { get => quantidadeFat; set => quantidadeFat = value; }
        public decimal ValorUnit { get => valorUnit; set => valorUnit = value; }
        public decimal ValorTotal { get => valorTotal; set => valorTotal = value; }
        public string UnidadeTrib { get => unidadeTrib; set => unidadeTrib = value; }
        public decimal QuantidadeTrib { get => quantidadeTrib; set => quantidadeTrib = value; }
        public int ServicoID { get => servicoID; set => servicoID = value; }
        public int NATOPID { get => natOPID; set => natOPID = value; }
        public int ClassificacaoID { get; set; }
        public bool Telecom { get; set; }
        public bool ServicoTelecom { get; set; }
        public bool IcmsLiberado { get; set; }
        public bool PisLiberado { get; set; }
        public bool CofinsLiberado { get; set; }
        public bool IcmsInterLiberado { get; set; }
        public bool FustLiberado { get; set; }
        public bool FunttelLiberado { get; set; }
        public bool RetTribLiberado { get; set; }
        public bool DiciLiberado { get; set; }
        public bool IbsCbsLiberado { get; set; }
        public string CNPJCobrTerc { get; set; }

        #endregion

        #region Objetos Filhos
        /// <summary>
        /// These are declared nullable and settable, so a caller can replace any child with null
        /// after construction. GetPisCofins and SetPisCofins recreate the PIS/COFINS list in that
        /// case, but nothing here does so for the other children.
        /// </summary>
        public virtual NFModelo62_Itens_ICMS? Itens_ICMS { get; set; }
        public virtual NFModelo62_Itens_ICMS_InterEstaduais? Itens_ICMS_InterEstaduais { get; set; }
        public virtual List<NFModelo62_itens_PIS_COFINS>? Itens_Pis_Cofins { get; set; }
        public virtual NFModelo62_Itens_IBSCBS? Itens_IBSCBS { get; set; }
        public virtual List<NFModelo62_itens_FUST_FUNTTEL>? Itens_FUST_FUNTTEL { get; set; }
        public virtual NFModelo62_itens_RetTrib? Itens_RetTrib { get; set; }
        public virtual NFModelo62_Itens_DICI? Itens_DICI { get; set; }
        #endregion

        #region Construtor

        public NFModelo62_Itens()
        {
            Itens_ICMS = new();
            Itens_ICMS_InterEstaduais = new();
            Itens_Pis_Cofins = new();
            Itens_IBSCBS = new();
            Itens_FUST_FUNTTEL = new();
            Itens_RetTrib = new();
            Itens_DICI = new();
        }

        #endregion

        #region Métodos

        public NFModelo62_itens_PIS_COFINS GetPis()
        {
            return GetPisCofins("PIS");
        }

        public NFModelo62_itens_PIS_COFINS GetCofins()
        {
            return GetPisCofins("COFINS");
        }

        /// <summary>
        /// Returns the first entry whose normalised Tipo equals the normalised argument, or null
        /// when the argument is null, blank or has no match. For example, " pis " becomes "PIS" and
        /// finds an entry stored as "Pis". Null entries in the list are skipped.
        /// </summary>
        public NFModelo62_itens_PIS_COFINS GetPisCofins(string tipo)
        {
            // Recreating the list here lets the lookup run even after Itens_Pis_Cofins was set to
            // null.
            Itens_Pis_Cofins ??= new List<NFModelo62_itens_PIS_COFINS>();
            var tipoNormalizado = NormalizePisCofinsTipo(tipo);
            if (string.IsNullOrWhiteSpace(tipoNormalizado))
            {
                return null;
            }

            for (int i = 0; i < Itens_Pis_Cofins.Count; i++)
            {
                var item = Itens_Pis_Cofins[i];
                if (item != null && NormalizePisCofinsTipo(item.Tipo) == tipoNormalizado)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Upserts the PIS or COFINS entry for tipo and returns it, or returns null without
        /// touching the list when tipo is blank. When a type appears more than once, only the first
        /// entry is updated.
        /// </summary>
        public NFModelo62_itens_PIS_COFINS SetPisCofins(string tipo, string cst, decimal aliquota, decimal baseCalculo, decimal valor, long id = 0, Guid? guid = null)
        {
            Itens_Pis_Cofins ??= new List<NFModelo62_itens_PIS_COFINS>();
            var tipoNormalizado = NormalizePisCofinsTipo(tipo);
            if (string.IsNullOrWhiteSpace(tipoNormalizado))
            {
                return null;
            }

            // The already normalised type is passed on; normalising it again is harmless because
            // trimming and upper-casing give the same result a second time.
            var item = GetPisCofins(tipoNormalizado);
            if (item == null)
            {
                item = new NFModelo62_itens_PIS_COFINS();
                Itens_Pis_Cofins.Add(item);
            }

            // Zero and Guid.Empty mean "not given", so an existing entry keeps its stored ID and
            // GUID unless real keys are supplied.
            if (id > 0)
                item.ID = id;
            if (guid.HasValue && guid.Value != Guid.Empty)
                item.GUID = guid.Value;
            item.NFItenID = NFItenID;
            item.NotaFiscalID = NotaFiscalID;
            item.Tipo = tipoNormalizado;
            item.CST = cst ?? string.Empty;
            item.Aliquota = aliquota;
            item.BaseCalculo = baseCalculo;
            item.Valor = valor;

            // Sorting after every set keeps PIS ahead of COFINS, whichever was written first.
            SortPisCofins();
            return item;
        }

        /// <summary>
        /// Orders entries by GetPisCofinsOrder and returns early for a null, empty or single-entry
        /// list. List.Sort is not stable, so entries with the same rank, such as two with unknown
        /// types, may change places.
        /// </summary>
        public void SortPisCofins()
        {
            if (Itens_Pis_Cofins == null || Itens_Pis_Cofins.Count <= 1)
            {
                return;
            }

            Itens_Pis_Cofins.Sort(static (a, b) =>
            {
                // Null entries survive the comparison because a?.Tipo gives null. That normalises
                // to an empty string, which ranks 99, behind PIS and COFINS.
                var tipoA = NormalizePisCofinsTipo(a?.Tipo);
                var tipoB = NormalizePisCofinsTipo(b?.Tipo);
                return GetPisCofinsOrder(tipoA).CompareTo(GetPisCofinsOrder(tipoB));
            });
        }

        /// <summary>
        /// This is public and static so callers can compare Tipo values the same way the lookups
        /// do. Null becomes an empty string instead of throwing.
        /// </summary>
        public static string NormalizePisCofinsTipo(string tipo)
        {
            return (tipo ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// All unrecognised types share rank 99 and fall after both known types.
        /// </summary>
        private static int GetPisCofinsOrder(string tipo)
        {
            return NormalizePisCofinsTipo(tipo) switch
            {
                "PIS" => 0,
                "COFINS" => 1,
                _ => 99
            };
        }

        #endregion

        #region devolução
        /// <summary>
        /// Backing fields; new() on value types yields 0, so the numeric properties start at zero.
        /// </summary>
        private long nFItenID = new();
        private long notaFiscalID;
        private string codigo;
        private string descricao;
        private string cnpjld;
        private string codigoClassificacao;
        private int cFOP = new();
        private decimal valorUnitTrib = new();
        private decimal desconto = new();
        private decimal outro = new();
        private eUnidadeModelo62 unidade = new();
        private decimal quantidadeFat = new();
        private decimal valorUnit = new();
        private decimal valorTotal = new();
        private string unidadeTrib;
        private decimal quantidadeTrib = new();
        private int servicoID = new();
        private int natOPID = 0;
        #endregion
        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
    #endregion
}
