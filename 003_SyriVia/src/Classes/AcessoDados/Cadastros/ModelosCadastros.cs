/*
 * Holds registration records as plain mutable objects: banks, CBS/IBS categories with
 * per-municipality and per-UF child rows, ICMS categories carrying child lists, and a
 * classification entry. No setter validates or converts anything, so every range or consistency
 * rule must be kept by whoever fills or saves these objects. Child rows point back to their parent
 * through a CategoriaCBSIBSID of the same long type as the parent key, while the ICMS categories
 * hold their children directly in lists. Most types share the CadastroID, DataCadastro and
 * Cadastro trio plus the read-only GeradoEm and GeradoPor views derived from it.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Private fields behind pass-through properties; nothing is computed or checked on set, so a
    /// null Nome or Codigo is kept exactly as given.
    /// </summary>
    public class Bancos
    {        
        private int bancoID;
        private string nome;
        private string codigo;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        /// <summary>
        /// Nullable, so an object built before it is saved can carry no GUID; readers must check
        /// HasValue before using Value.
        /// </summary>
        private Guid? guid;

        public int BancoID { get { return bancoID; } set { bancoID = value; } }
        public string Nome { get { return nome; } set { nome = value; } }
        public string Codigo { get { return codigo; } set { codigo = value; } }
        public string Cadastro { get { return cadastro; } set { cadastro = value; } }
        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }
        public Guid? GUID { get { return guid; } set { guid = value; } }
        /// <summary>
        /// Formatted on every read from the current dataCadastro, using a 24-hour clock; in .NET
        /// custom formats '/' and ':' are the culture's date and time separators, so the output
        /// follows the current culture. An unset field formats DateTime.MinValue rather than an
        /// empty string.
        /// </summary>
        public string GeradoEm { get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        /// <summary>
        /// Read-only alias of Cadastro with no setter, so it changes only when Cadastro is set.
        /// </summary>
        public string GeradoPor { get { return cadastro; } }
    }

    /// <summary>
    /// Category keyed by CategoriaCBSIBSID with auto-properties; it holds the CBS rate group
    /// itself, while the per-municipality and per-UF IBS rate fields live in the child types that
    /// reference this key.
    /// </summary>
    public class CategoriaCBSIBSModelo55
    {
        public long CategoriaCBSIBSID { get; set; }
        public Guid? GUID { get; set; }
        public int EmpresaID { get; set; }
        public string Codigo { get; set; }
        public bool Transicao { get; set; }
        public string Descricao { get; set; }
        public bool Ativo { get; set; }

        /// <summary>
        /// Non-nullable decimals default to 0, so an unset rate cannot be told apart from a real
        /// zero; the Usa* and Zerar* flags are separate booleans and nothing here ties a flag to
        /// its value.
        /// </summary>
        public decimal AliquotaCBS { get; set; }
        public decimal ReducaoAliquotaCBS { get; set; }
        public decimal DiferimentoCBS { get; set; }
        public bool UsaReducaoCBS { get; set; }
        public bool UsaDiferimentoCBS { get; set; }
        public bool UsaDevTribCBS { get; set; }
        public bool ZerarAliquotaCBS { get; set; }

        public bool UsaTribRegular { get; set; }
        public string TribReg_CSTReg { get; set; }
        public string TribReg_ClassificacaoTributariaReg { get; set; }

        /// <summary>
        /// Each Usa* flag heads a group of optional values that stay null when unset, unlike the
        /// rate fields above; nothing enforces that a group's values are filled when its flag is
        /// true.
        /// </summary>
        public bool UsaCredPresOper { get; set; }
        public string CredPres_Codigo { get; set; }
        public decimal? CredPres_PercIBS { get; set; }
        public decimal? CredPres_PercCBS { get; set; }

        public bool UsaCredPresIBSZFM { get; set; }
        public int? CredPresZFM_Tipo { get; set; }

        /// <summary>
        /// Seven nullable values under one flag: IBS/CBS pairs for the Mono_, MonoReten_ and
        /// MonoRet_ prefixes plus a single IBS-only MonoDif_PercIBS.
        /// </summary>
        public bool UsaIBSCBSMono { get; set; }
        public decimal? Mono_AdRemIBS { get; set; }
        public decimal? Mono_AdRemCBS { get; set; }
        public decimal? MonoReten_AdRemIBS { get; set; }
        public decimal? MonoReten_AdRemCBS { get; set; }
        public decimal? MonoRet_AdRemIBS { get; set; }
        public decimal? MonoRet_AdRemCBS { get; set; }
        public decimal? MonoDif_PercIBS { get; set; }

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }

        /// <summary>
        /// Expression-bodied equivalents of the Bancos versions, evaluated on every read from the
        /// current DataCadastro and Cadastro.
        /// </summary>
        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => Cadastro;
    }

    /// <summary>
    /// Child row matched to its category through CategoriaCBSIBSID, with ID as its own key;
    /// Municipio and UF are plain strings stored beside MunicipioID and nothing keeps them in step
    /// with it.
    /// </summary>
    public class CategoriaCBSIBSModelo55_Municipios
    {
        public long ID { get; set; }                    
        public long CategoriaCBSIBSID { get; set; }    
        public int MunicipioID { get; set; }
        public string Municipio { get; set; }           
        public string UF { get; set; }                  

        /// <summary>
        /// Same shape as the parent's CBS rate group, suffixed IBSMun; every value defaults to 0 or
        /// false on a new row.
        /// </summary>
        public decimal AliquotaIBSMun { get; set; }               
        public decimal ReducaoAliquotaIBSMun { get; set; }         
        public decimal DiferimentoIBSMun { get; set; }              
        public bool UsaReducaoIBSMun { get; set; }                  
        public bool UsaDiferimentoIBSMun { get; set; }             
        public bool UsaDevTribIBSMun { get; set; }                 
        public bool ZerarAliquotaIBSMun { get; set; }              

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }

        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => Cadastro;
    }

    /// <summary>
    /// Per-UF counterpart of the municipality row, identified only by the UF string, so nothing
    /// here stops two rows for the same UF under one CategoriaCBSIBSID.
    /// </summary>
    public class CategoriaCBSIBSModelo55_UFs
    {
        public long ID { get; set; }                    
        public long CategoriaCBSIBSID { get; set; }   
        public string UF { get; set; }                 

        public decimal AliquotaIBSUF { get; set; }
        public decimal ReducaoAliquotaIBSUF { get; set; }
        public decimal DiferimentoIBSUF { get; set; }
        public bool UsaReducaoIBSUF { get; set; }
        public bool UsaDiferimentoIBSUF { get; set; }
        public bool UsaDevTribIBSUF { get; set; }
        public bool ZerarAliquotaIBSUF { get; set; }

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }

        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => Cadastro;
    }

    /// <summary>
    /// Same header and CBS group as CategoriaCBSIBSModelo55 plus CriadaPorImportacao, but without
    /// the TribReg_, CredPres_, CredPresZFM_ and Mono groups.
    /// </summary>
    public class CategoriaCBSIBSModelo62
    {
        public long CategoriaCBSIBSID { get; set; }
        public Guid? GUID { get; set; }
        public int EmpresaID { get; set; }
        public string Codigo { get; set; }
        public bool Transicao { get; set; }
        public string Descricao { get; set; }
        public bool Ativo { get; set; }
        public bool CriadaPorImportacao { get; set; }

        public decimal AliquotaCBS { get; set; }
        public decimal ReducaoAliquotaCBS { get; set; }
        public decimal DiferimentoCBS { get; set; }
        public bool UsaReducaoCBS { get; set; }
        public bool UsaDiferimentoCBS { get; set; }
        public bool UsaDevTribCBS { get; set; }
        public bool ZerarAliquotaCBS { get; set; }

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }

        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => Cadastro;
    }

    /// <summary>
    /// Differs from the Modelo55 municipality row only by the extra MunicipioCodigo string, held
    /// alongside the numeric MunicipioID.
    /// </summary>
    public class CategoriaCBSIBSModelo62_Municipios
    {
        public long ID { get; set; }
        public long CategoriaCBSIBSID { get; set; }
        public int MunicipioID { get; set; }
        public string MunicipioCodigo { get; set; }
        public string Municipio { get; set; }
        public string UF { get; set; }

        public decimal AliquotaIBSMun { get; set; }
        public decimal ReducaoAliquotaIBSMun { get; set; }
        public decimal DiferimentoIBSMun { get; set; }
        public bool UsaReducaoIBSMun { get; set; }
        public bool UsaDiferimentoIBSMun { get; set; }
        public bool UsaDevTribIBSMun { get; set; }
        public bool ZerarAliquotaIBSMun { get; set; }

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }

        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => Cadastro;
    }

    /// <summary>
    /// Same fields as CategoriaCBSIBSModelo55_UFs, but a separate type, so a row of one cannot be
    /// used where the other is expected.
    /// </summary>
    public class CategoriaCBSIBSModelo62_UFs
    {
        public long ID { get; set; }
        public long CategoriaCBSIBSID { get; set; }
        public string UF { get; set; }

        public decimal AliquotaIBSUF { get; set; }
        public decimal ReducaoAliquotaIBSUF { get; set; }
        public decimal DiferimentoIBSUF { get; set; }
        public bool UsaReducaoIBSUF { get; set; }
        public bool UsaDiferimentoIBSUF { get; set; }
        public bool UsaDevTribIBSUF { get; set; }
        public bool ZerarAliquotaIBSUF { get; set; }

        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Cadastro { get; set; }

        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => Cadastro;
    }

    /// <summary>
    /// Uses backing fields like Bancos; unlike the CBS/IBS categories, its per-UF rows travel
    /// inside it in lists.
    /// </summary>
    public class CategoriaICMSModelo5565
    {
        private long categoriaICMSID;
        /// <summary>
        /// Nullable here, while CategoriaICMSModelo62 declares its GUID as a non-nullable Guid.
        /// </summary>
        private Guid? guid;       
        private int empresaID;
        private string descricao;
        private string codigo;
        private bool ativo;

        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        public long CategoriaICMSID { get { return categoriaICMSID; } set { categoriaICMSID = value; } }
        public Guid? GUID { get { return guid; } set { guid = value; } }
        public int EmpresaID { get { return empresaID; } set { empresaID = value; } }
        public string Descricao { get { return descricao; } set { descricao = value; } }
        public string Codigo { get { return codigo; } set { codigo = value; } }
        public bool Ativo { get { return ativo; } set { ativo = value; } }

        public string Cadastro { get { return cadastro; } set { cadastro = value; } }
        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }

        public string GeradoEm { get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return cadastro; } }

        /// <summary>
        /// Both lists start null because no constructor or initializer assigns them, so code adding
        /// items must create the list first; DeletingItens is a second, separate list of the same
        /// item type.
        /// </summary>
        public List<CategoriaICMSModelo5565_UFs> CategoriaICMSModelo5565_UFs { get; set; }
        public List<CategoriaICMSModelo5565_UFs> DeletingItens { get; set; }
    }

    public class CategoriaICMSModelo62
    {
        private long categoriaICMSModelo62ID;
        /// <summary>
        /// Non-nullable, so an unset GUID holds default(Guid) rather than null and cannot be
        /// detected with HasValue.
        /// </summary>
        private Guid guid;               
        private int empresaID;
        private string codigo;           
        private string descricao;        
        private bool ativo;

        /// <summary>
        /// Auto-property that defaults to false; no other member of this class reads it.
        /// </summary>
        public bool CriadaPorImportacao { get; set; }

        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;

        public long CategoriaICMSModelo62ID { get { return categoriaICMSModelo62ID; } set { categoriaICMSModelo62ID = value; } }
        public Guid GUID { get { return guid; } set { guid = value; } }
        public int EmpresaID { get { return empresaID; } set { empresaID = value; } }
        public string Codigo { get { return codigo; } set { codigo = value; } }
        public string Descricao { get { return descricao; } set { descricao = value; } }
        public bool Ativo { get { return ativo; } set { ativo = value; } }

        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }
        public string Cadastro { get { return cadastro; } set { cadastro = value; } }

        
        public string GeradoEm { get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return cadastro; } }

        /// <summary>
        /// Null until assigned, as on CategoriaICMSModelo5565, with DeletingItens again holding the
        /// same item type.
        /// </summary>
        public List<CategoriaICMSModelo62_UFs> CategoriaICMSModelo62_UFs { get; set; }
        public List<CategoriaICMSModelo62_UFs> DeletingItens { get; set; }
    }

    /// <summary>
    /// Entry without GUID or audit fields; Codigo and TipoUtilizacao are nullable, so absent values
    /// stay null instead of 0.
    /// </summary>
    public class ClassificacaoModelo21
    {
        private int classificacaoID;
        /// <summary>
        /// A float holds whole numbers exactly only up to 16,777,216; 16,777,217 would be stored as
        /// 16,777,216, and a code such as 1.1 is kept as the nearest binary value.
        /// </summary>
        private float? codigo;
        private string descricao;
        private int? tipoUtilizacao;

        public int ClassificacaoID { get { return classificacaoID; } set { classificacaoID = value; } }
        public float? Codigo { get { return codigo; } set { codigo = value; } }
        public string Descricao { get { return descricao; } set { descricao = value; } }      
        public int? TipoUtilizacao { get { return tipoUtilizacao; } set { tipoUtilizacao = value; } }
    }
}
