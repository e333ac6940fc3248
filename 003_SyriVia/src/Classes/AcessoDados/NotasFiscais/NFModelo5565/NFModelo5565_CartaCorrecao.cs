/*
 * Holds one record tied to a note through NotaFiscalID as a plain mutable object. Each stored
 * value is a private field behind a get/set property with no validation, so any value, null or
 * empty string included, is kept as given. A set of read-only properties builds display text from
 * those fields: GeradoEm and GeradoPor come from the creation data, the three _Str date properties
 * format dates, TipoAmbiente_Str turns the environment number into a label, and Correcao_Str
 * shortens the correction text. Nothing is cached, so each derived property is computed again from
 * the current field values on every read.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_CartaCorrecao
    {
        /// <summary>
        /// Record key. It stays 0 until a caller assigns it, because nothing in this class sets it.
        /// </summary>
        private long id;
        /// <summary>
        /// Nullable here, unlike the non-nullable GUID in sibling classes such as
        /// NFModelo5565_Cobranca, so null means no identifier has been assigned.
        /// </summary>
        private Guid? guid;
        /// <summary>
        /// Nullable, so a record can exist without a link to a note. Most other classes in this
        /// namespace use a non-nullable long for this.
        /// </summary>
        private long? notaFiscalID;
        private int empresaID;
        /// <summary>
        /// Only the value 2 gets special treatment, in TipoAmbiente_Str; every other value is shown
        /// as production there.
        /// </summary>
        private int tipoAmbiente;
        private int modelo;
        private string cNPJ, uF;
        private int serie, numero;
        private string chave;
        private DateTime dataEmissao;
        /// <summary>
        /// Holds the full correction text. Correcao_Str gives a shortened view, and this field
        /// itself is never truncated.
        /// </summary>
        private string correcao;
        /// <summary>
        /// Plain int that defaults to 0. The class does not number events itself, so callers must
        /// set the sequence.
        /// </summary>
        private int sequenciaEvento;
        /// <summary>
        /// Enviada is a flag and DataEnviada its optional timestamp. This class does not keep the
        /// two in step, so Enviada can be true while DataEnviada is null.
        /// </summary>
        private bool enviada;
        private DateTime? dataEnviada;
        /// <summary>
        /// Erro, ParadaEnvio, DescricaoErro and DataErro are independent fields; setting one
        /// neither sets nor clears the others.
        /// </summary>
        private bool erro;
        private bool paradaEnvio;
        private string descricaoErro;
        private DateTime? dataErro;
        /// <summary>
        /// Status and StatusProtocolo are nullable, so null can stand for no value recorded, which
        /// is distinct from 0.
        /// </summary>
        private int? status;
        private string numeroLote, numeroProtocolo;
        private int? statusProtocolo;
        private string motivoProtocolo;
        private DateTime? dataAprovacao;
        /// <summary>
        /// Stored as text rather than bool, so any string is accepted.
        /// </summary>
        private string aprovada;
        /// <summary>
        /// Separate from dataEnviada; the class does not link the two.
        /// </summary>
        private DateTime? dataEnvio;
        private string protocolo;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        /// <summary>
        /// Set only through Nome; none of the derived properties read it.
        /// </summary>
        private string nome;

        public long ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public Guid? GUID
        {
            get
            {
                return guid;
            }
            set
            {
                guid = value;
            }
        }
        public long? NotaFiscalID
        {
            get
            {
                return notaFiscalID;
            }
            set
            {
                notaFiscalID = value;
            }
        }
        public int EmpresaID
        {
            get
            {
                return empresaID;
            }
            set
            {
                empresaID = value;
            }
        }
        public int TipoAmbiente
        {
            get
            {
                return tipoAmbiente;
            }
            set
            {
                tipoAmbiente = value;
            }
        }
        public int Modelo
        {
            get
            {
                return modelo;
            }
            set
            {
                modelo = value;
            }
        }
        public string CNPJ
        {
            get
            {
                return cNPJ;
            }
            set
            {
                cNPJ = value;
            }
        }
        public string UF
        {
            get
            {
                return uF;
            }
            set
            {
                uF = value;
            }
        }
        public int Serie
        {
            get
            {
                return serie;
            }
            set
            {
                serie = value;
            }
        }
        public int Numero
        {
            get
            {
                return numero;
            }
            set
            {
                numero = value;
            }
        }
        public string Chave
        {
            get
            {
                return chave;
            }
            set
            {
                chave = value;
            }
        }
        public DateTime DataEmissao
        {
            get
            {
                return dataEmissao;
            }
            set
            {
                dataEmissao = value;
            }
        }
        public string Correcao
        {
            get
            {
                return correcao;
            }
            set
            {
                correcao = value;
            }
        }
        public int SequenciaEvento
        {
            get
            {
                return sequenciaEvento;
            }
            set
            {
                sequenciaEvento = value;
            }
        }
        public bool Enviada
        {
            get
            {
                return enviada;
            }
            set
            {
                enviada = value;
            }
        }
        public DateTime? DataEnviada
        {
            get
            {
                return dataEnviada;
            }
            set
            {
                dataEnviada = value;
            }
        }
        public bool Erro
        {
            get
            {
                return erro;
            }
            set
            {
                erro = value;
            }
        }
        public bool ParadaEnvio
        {
            get
            {
                return paradaEnvio;
            }
            set
            {
                paradaEnvio = value;
            }
        }
        public string DescricaoErro
        {
            get
            {
                return descricaoErro;
            }
            set
            {
                descricaoErro = value;
            }
        }
        public DateTime? DataErro
        {
            get
            {
                return dataErro;
            }
            set
            {
                dataErro = value;
            }
        }
        public int? Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }
        public string NumeroLote
        {
            get
            {
                return numeroLote;
            }
            set
            {
                numeroLote = value;
            }
        }
        public string NumeroProtocolo
        {
            get
            {
                return numeroProtocolo;
            }
            set
            {
                numeroProtocolo = value;
            }
        }
        public int? StatusProtocolo
        {
            get
            {
                return statusProtocolo;
            }
            set
            {
                statusProtocolo = value;
            }
        }
        public string MotivoProtocolo
        {
            get
            {
                return motivoProtocolo;
            }
            set
            {
                motivoProtocolo = value;
            }
        }
        public DateTime? DataAprovacao
        {
            get
            {
                return dataAprovacao;
            }
            set
            {
                dataAprovacao = value;
            }
        }
        public string Aprovada
        {
            get
            {
                return aprovada;
            }
            set
            {
                aprovada = value;
            }
        }
        public DateTime? DataEnvio
        {
            get
            {
                return dataEnvio;
            }
            set
            {
                dataEnvio = value;
            }
        }
        public string Protocolo
        {
            get
            {
                return protocolo;
            }
            set
            {
                protocolo = value;
            }
        }
        public string Cadastro
        {
            get
            {
                return cadastro;
            }
            set
            {
                cadastro = value;
            }
        }
        public int CadastroID
        {
            get
            {
                return cadastroID;
            }
            set
            {
                cadastroID = value;
            }
        }
        public DateTime DataCadastro
        {
            get
            {
                return dataCadastro;
            }
            set
            {
                dataCadastro = value;
            }
        }
        /// <summary>
        /// Formats the creation time with a fixed day/month/year hour:minute:second pattern. In a
        /// .NET custom format, '/' and ':' are replaced by the current culture's date and time
        /// separators. If DataCadastro was never set, it holds DateTime.MinValue and this returns
        /// 01/01/0001 00:00:00.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }
        /// <summary>
        /// Read-only alias of Cadastro, so assigning Cadastro changes what this returns.
        /// </summary>
        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }
        /// <summary>
        /// Convert.ToDateTime on a DateTime returns the same value, so this is just the date part
        /// of DataEmissao with the time dropped.
        /// </summary>
        public string DataEmissao_Str
        {
            get
            {
                return Convert.ToDateTime(dataEmissao).ToString("dd/MM/yyyy");
            }
        }
        /// <summary>
        /// dataEnviada is a nullable DateTime, so the call uses the object overload of
        /// Convert.ToDateTime. A null value becomes DateTime.MinValue, and the result is 01/01/0001
        /// 00:00:00, not an empty string.
        /// </summary>
        public string DataEnviada_Str
        {
            get
            {
                return Convert.ToDateTime(dataEnviada).ToString("dd/MM/yyyy HH:mm:ss");
            }
        }
        /// <summary>
        /// Handles null the same way as DataEnviada_Str but prints the date only, so a null
        /// DataErro reads 01/01/0001.
        /// </summary>
        public string DataErro_Str
        {
            get
            {
                return Convert.ToDateTime(dataErro).ToString("dd/MM/yyyy");
            }
        }
        public string TipoAmbiente_Str
        {
            get 
            {
                // Matches exactly on 2. Any other value, including the default 0 of an unset
                // record, is labelled Produção.
                if(tipoAmbiente == 2)
                    return "Homologação";
                else
                    return "Produção";
            }
        }
        public string Correcao_Str
        {
            get 
            {
                // Null and empty both return an empty string, so callers never get null from this
                // property.
                if (!string.IsNullOrEmpty(correcao))
                {
                    // The limit is 22 characters. A 22-character text comes back whole, while a
                    // 30-character text keeps its first 22 characters and gains "...", giving 25
                    // characters.
                    if (correcao.Length <= 22)
                        return correcao;
                    else
                        return correcao.Substring(0, 22) + "...";
                }

                return "";
            }
        }
        public string Nome
        {
            get
            {
                return nome;
            }
            set
            {
                nome = value;
            }
        }
    }
}
