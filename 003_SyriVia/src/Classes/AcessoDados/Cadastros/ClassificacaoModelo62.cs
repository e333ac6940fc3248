/*
 * Holds one ClassificacaoModelo62 record in private fields. Each field sits behind a get/set
 * property that reads or writes it directly, with no validation, conversion or logic of its own. A
 * value set by the caller comes back unchanged. On a new instance the bool flags are false,
 * ClassificacaoID is 0 and the strings are null. TipoUtilizacao is the only nullable member and
 * reads null until it is assigned.
 */
using System.Data.Common;
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class ClassificacaoModelo62
    {

        #region _properties
        private int classificacaoID;

        /// <summary>
        /// This GUID is not nullable, unlike the GUID in ContasBancarias and EmpresasContrato. An
        /// instance that was never given one reads as Guid.Empty rather than null.
        /// </summary>
        private Guid guid;

        private string grupoCodigo;

        private string grupo;

        private string codigo;

        private string descricao;

        private bool valorDeduzido;

        private bool prePago;

        private bool fatCentral;

        private bool cOFAT;

        /// <summary>
        /// This field is nullable so that "not set" can be told apart from 0. Readers must check
        /// HasValue or compare with null before using it as an int.
        /// </summary>
        private int? tipoUtilizacao;

        private bool telecom;

        public int ClassificacaoID
        {
            get { return this.classificacaoID; }
            set { this.classificacaoID = value; }
        }

        public Guid GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        public string GrupoCodigo
        {
            get { return this.grupoCodigo; }
            set { this.grupoCodigo = value; }
        }

        public string Grupo
        {
            get { return this.grupo; }
            set { this.grupo = value; }
        }

        public string Codigo
        {
            get { return this.codigo; }
            set { this.codigo = value; }
        }

        public string Descricao
        {
            get { return this.descricao; }
            set { this.descricao = value; }
        }

        public bool ValorDeduzido
        {
            get { return this.valorDeduzido; }
            set { this.valorDeduzido = value; }
        }

        public bool PrePago
        {
            get { return this.prePago; }
            set { this.prePago = value; }
        }

        public bool FatCentral
        {
            get { return this.fatCentral; }
            set { this.fatCentral = value; }
        }

        public bool COFAT
        {
            get { return this.cOFAT; }
            set { this.cOFAT = value; }
        }

        public int? TipoUtilizacao
        {
            get { return this.tipoUtilizacao; }
            set { this.tipoUtilizacao = value; }
        }

        /// <summary>
        /// Telecom is stored on its own, like the other flags. Nothing here links it to
        /// ValorDeduzido, PrePago, FatCentral or COFAT, so any mix of true and false values is
        /// accepted.
        /// </summary>
        public bool Telecom
        {
            get { return this.telecom; }
            set { this.telecom = value; }
        }
        #endregion
    }
}
