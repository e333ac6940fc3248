/*
 * A mutable record of one nota fatura. It holds header ids, emission and service dates, a number
 * and notes; a copy of the recipient's names, tax ids, contacts and address; audit fields; four
 * cancellation fields; a stored Total and service description; and two item lists. The *_Str
 * properties turn values into display text: dates day-first, the cancellation date with its time,
 * and money as currency through a pt-BR CultureInfo. Total is held directly and is not summed from
 * NotaFaturaItem, so a caller that edits items must update it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura
{
    public class NotaFatura
    {
        private long notaFaturaID;
        private Guid? guid;
        private int empresaID;
        private int pessoaID;
        /// <summary>
        /// Both dates are non-nullable, so an unset one holds DateTime.MinValue and its _Str shows
        /// that date rather than an empty string.
        /// </summary>
        private DateTime dataEmissao;
        private DateTime dataPrestacao;
        /// <summary>
        /// A plain int with no range check; a new object holds 0.
        /// </summary>
        private int numeroNF;
        private string observacao;
        /// <summary>
        /// From razaoSocial to cEP the fields hold recipient details on the invoice itself; nothing
        /// here reads them from pessoaID.
        /// </summary>
        private string razaoSocial;
        private string nomeFantasia;
        private string tipoEmpresa;
        private string cNPJCPF;
        private string iERG;
        private string iM;
        private string email;
        private string telefone;
        private string celular;
        private string endereco;
        private string numero;
        private string complemento;
        private string bairro;
        /// <summary>
        /// paisID with pais, municipioID with municipio, and the string codigoMunicipio are set
        /// independently; no member keeps an id, its name and its code in step.
        /// </summary>
        private int paisID;
        private string pais;
        private int municipioID;
        private string municipio;
        private string uF;
        private string cEP;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        /// <summary>
        /// Cancellation is held in four fields: a nullable id, a flag, a nullable date and the
        /// canceller's name. Nothing here keeps them consistent with one another.
        /// </summary>
        private int? canceladoID;
        private bool cancelado;
        private DateTime? dataCancelado;
        private string cancelador;
        /// <summary>
        /// A decimal, so Total_Str formats the exact stored value without binary floating-point
        /// rounding.
        /// </summary>
        private decimal total;
        private string descricaoServico;
        private string codigoMunicipio;
        public long NotaFaturaID
        {
            get { return notaFaturaID; }
            set { notaFaturaID = value; }
        }

        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public int EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        public int PessoaID
        {
            get { return pessoaID; }
            set { pessoaID = value; }
        }

        public DateTime DataEmissao
        {
            get { return dataEmissao; }
            set { dataEmissao = value; }
        }

        public DateTime DataPrestacao
        {
            get { return dataPrestacao; }
            set { dataPrestacao = value; }
        }

        public int NumeroNF
        {
            get { return numeroNF; }
            set { numeroNF = value; }
        }

        public string Observacao
        {
            get { return observacao; }
            set { observacao = value; }
        }

        public string RazaoSocial
        {
            get { return razaoSocial; }
            set { razaoSocial = value; }
        }

        public string NomeFantasia
        {
            get { return nomeFantasia; }
            set { nomeFantasia = value; }
        }

        public string TipoEmpresa
        {
            get { return tipoEmpresa; }
            set { tipoEmpresa = value; }
        }

        public string CNPJCPF
        {
            get { return cNPJCPF; }
            set { cNPJCPF = value; }
        }

        public string IERG
        {
            get { return iERG; }
            set { iERG = value; }
        }

        public string IM
        {
            get { return iM; }
            set { iM = value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public string Telefone
        {
            get { return telefone; }
            set { telefone = value; }
        }

        public string Celular
        {
            get { return celular; }
            set { celular = value; }
        }

        public string Endereco
        {
            get { return endereco; }
            set { endereco = value; }
        }

        public string Numero
        {
            get { return numero; }
            set { numero = value; }
        }

        public string Complemento
        {
            get { return complemento; }
            set { complemento = value; }
        }

        public string Bairro
        {
            get { return bairro; }
            set { bairro = value; }
        }

        public int PaisID
        {
            get { return paisID; }
            set { paisID = value; }
        }

        public string Pais
        {
            get { return pais; }
            set { pais = value; }
        }

        public int MunicipioID
        {
            get { return municipioID; }
            set { municipioID = value; }
        }

        public string Municipio
        {
            get { return municipio; }
            set { municipio = value; }
        }

        public string UF
        {
            get { return uF; }
            set { uF = value; }
        }

        public string CEP
        {
            get { return cEP; }
            set { cEP = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }
        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        public int? CanceladoID
        {
            get { return canceladoID; }
            set { canceladoID = value; }
        }

        public bool Cancelado
        {
            get { return cancelado; }
            set { cancelado = value; }
        }

        public DateTime? DataCancelado
        {
            get { return dataCancelado; }
            set { dataCancelado = value; }
        }

        public string Cancelador
        {
            get { return cancelador; }
            set { cancelador = value; }
        }

        public decimal Total
        {
            get { return total; }
            set { total = value; }
        }

        /// <summary>
        /// Formats dataCadastro day-first with the time; an unset DataCadastro prints
        /// DateTime.MinValue.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Reads cadastro, the same string Cadastro returns.
        /// </summary>
        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }

        /// <summary>
        /// Convert.ToDateTime on a DateTime returns the same value. The format keeps only the date,
        /// so the time of day is dropped, and "/" is the current culture's date separator.
        /// </summary>
        public string DataEmissao_Str
        {
            get { return Convert.ToDateTime(dataEmissao).ToString("dd/MM/yyyy"); }
        }

        public string DataPrestacao_Str
        {
            get { return Convert.ToDateTime(dataPrestacao).ToString("dd/MM/yyyy"); }
        }

        /// <summary>
        /// A null date, as on an invoice that was never cancelled, shows an empty string.
        /// </summary>
        public string DataCancelada_Str
        {
            // Unlike the emission and service dates, this one includes the time to the second.
            get { return dataCancelado.HasValue ? dataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty; }
        }

        public string Total_Str
        {
            // A new pt-BR CultureInfo is created on each read. 1234.5 shows as R$ 1.234,50, with a
            // comma for decimals and a dot for thousands.
            get { return total.ToString("C", new CultureInfo("pt-BR")); }
        }

        public string DescricaoServico
        {
            get { return descricaoServico; }
            set { descricaoServico = value; }
        }

        /// <summary>
        /// Both lists start null. The same NotaFatura_Itens type serves both items kept and items
        /// to delete, and nothing here stops one item appearing in both lists.
        /// </summary>
        public List<NotaFatura_Itens> NotaFaturaItem { get; set; }
        public List<NotaFatura_Itens> DeletingItens { get; set; }

        public string CodigoMunicipio
        {
            get { return codigoMunicipio; }
            set { codigoMunicipio = value; }
        }
    }
}
