/*
 * Holds one name-and-document entry attached to a note through NotaFiscalID, as private fields
 * behind get/set properties. GeradoEm and GeradoPor are built from the creation fields. Its key
 * property is NFGrupoAutorizacaoID rather than the ID used by the other classes in this namespace,
 * so generic code that reads an ID property by name will not find one here.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_GrupoAutorizacao
    {
        private long nfGrupoAutorizacaoID;
        private Guid guid;
        private long notaFiscalID;
        private string nome;
        /// <summary>
        /// A single char. An unset instance holds the null character, and any char is accepted.
        /// </summary>
        private char tipoEmpresa;
        /// <summary>
        /// A string with no check tying its format to TipoEmpresa.
        /// </summary>
        private string cnpjcpf;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        public long NFGrupoAutorizacaoID
        {
            get
            {
                return nfGrupoAutorizacaoID;
            }
            set
            {
                nfGrupoAutorizacaoID = value;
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
        public char TipoEmpresa
        {
            get
            {
                return tipoEmpresa;
            }
            set
            {
                tipoEmpresa = value;
            }
        }
        public string CNPJCPF
        {
            get
            {
                return cnpjcpf;
            }
            set
            {
                cnpjcpf = value;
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
        /// Creation time as day/month/year hour:minute:second, using current-culture separators.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Read-only copy of Cadastro.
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
