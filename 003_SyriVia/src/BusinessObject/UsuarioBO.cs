/*
 * Carries a user-and-company context: company identity and type, user identity, login, IP, token
 * with its expiry, and flags for active, confirmed, principal and support access.
 */
using Newtonsoft.Json;
using SyriVia.Enuns;
using System;

namespace SyriVia.BusinessObject
{
    public class UsuarioBO
    {
        public int? EmpresaID { get; set; }
        public eTipoEmpresa TipoEmpresa { get; set; }
        public bool? EmpresaTesteContato { get; set; }
        public string EmpresaNomeRazao { get; set; }
        public string EmpresaSobrenomeNomeFantasia { get; set; }
        public string EmpresaCPFCNPJ { get; set; }
        public int? UserID { get; set; }
        public Guid UserGUID { get; set; }
        public string UserNome { get; set; }
        public string Login { get; set; }
        /// <summary>
        /// IP defaults to an empty string rather than null.
        /// </summary>
        public string IP { get; set; } = "";
        public string Senha { get; set; }
        public string UserThumb { get; set; }
        public DateTime DataExpiracao { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// The access flags all default to false, so a new instance grants nothing until they are
        /// set.
        /// </summary>
        public bool Ativo { get; set; } = false;
        public bool Confirmado { get; set; } = false;
        public bool UserPrincipal { get; set; } = false;
        public int? TipoAcesso { set; get; } = null;
        public bool Suporte { get; set; } = false;


        /// <summary>
        /// Support id and login default to null, independent of the Suporte flag.
        /// </summary>
        public int? UsuarioSuporte { get; set; } = null;

        public string LoginSuporte { get; set; } = null;

    }
}
