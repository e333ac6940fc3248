using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.Funcoes.Email;

namespace SyriVia
{
    public static partial class Utils
    {
        /// <summary>
        /// Tells the company, at its contact e-mail, that a support user working in its name
        /// changed a record: who did it (support login and user, the user it acted as) and what
        /// changed (the audit log text of the record). Nothing is sent when the company has no
        /// contact e-mail; the result is EnviarEmail's ("true" or the failure message).
        /// </summary>
        public static string EnviarEmailLog(string loginSuporte, int usuarioSuporte, string log, string item, long id, int empresaID, long notaFiscalID, UsuarioBO usuario, string assunto)
        {
            var cn = new Connection();
            cn.ComandoSQL.CommandText = "SELECT EmailContato FROM Empresas WITH (NOLOCK) WHERE EmpresaID = @EmpresaID";
            cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            var erro = new ErrorComando();
            DataTable dt = cn.ExecutaSelect(ref erro);
            string email = dt != null && dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0][0]) : null;
            if (string.IsNullOrWhiteSpace(email))
                return "Empresa sem e-mail de contato.";

            string responsavel = "Suporte: " + loginSuporte + " (usuário " + usuarioSuporte + ")"
                + "\nAtuando como: " + usuario?.Login + " (usuário " + usuario?.UserID + ")"
                + "\nIP: " + usuario?.IP
                + "\nData: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            string operacao = item + " " + id + " da nota fiscal " + notaFiscalID + "\n\n" + log;
            return EnviarEmail.EnviarSemAnexoSemOculto(email, assunto,
                EnviarEmail.FormatoEmailAuditoriaSuporte(assunto, "Responsável", responsavel, "Alteração", operacao));
        }
    }
}
