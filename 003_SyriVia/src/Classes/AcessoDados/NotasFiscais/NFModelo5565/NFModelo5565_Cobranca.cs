/*
 * Holds one charge entry linked to a note through NotaFiscalID, as private fields behind plain
 * get/set properties with no checks. Vencimento and Valor are nullable, so an entry can lack a due
 * date or an amount. GeradoEm and GeradoPor build read-only display values from the creation
 * fields.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Cobranca
    {
        private long id;
        /// <summary>
        /// Non-nullable here, so unlike a Guid? it cannot show that no identifier was set.
        /// </summary>
        private Guid guid;
        private long notaFiscalID;
        /// <summary>
        /// Kept as text, so leading zeros and non-digit characters are preserved as given.
        /// </summary>
        private string numero;
        private DateTime? vencimento;
        /// <summary>
        /// Nullable decimal: null means no amount was recorded, which is distinct from an amount of
        /// 0.
        /// </summary>
        private decimal? valor;
        private string tipo;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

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
        public Guid GUID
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
        public long NotaFiscalID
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
        public string Numero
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
        public DateTime? Vencimento
        {
            get
            {
                return vencimento;
            }
            set
            {
                vencimento = value;
            }
        }
        public decimal? Valor
        {
            get
            {
                return valor;
            }
            set
            {
                valor = value;
            }
        }
        public string Tipo
        {
            get
            {
                return tipo;
            }
            set
            {
                tipo = value;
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
        /// Shows DataCadastro as day/month/year with time, using the current culture's separators.
        /// An unset DataCadastro shows DateTime.MinValue.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Returns the same value as Cadastro, so changing Cadastro changes this too.
        /// </summary>
        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }
    }
}
