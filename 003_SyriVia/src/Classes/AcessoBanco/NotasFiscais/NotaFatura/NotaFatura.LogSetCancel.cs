using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura {

    public partial class NotaFatura {

        /// <summary>
        /// Retorna uma String de log.
        /// Padrão:
        /// {"Status de Cancelado da " + strItem + " '" + id + "' alterado para '" + ("SIM" || "NÃO") + "'."}
        /// </summary>
        /// <param name="id"> É o objetoId do Objeto. </param>
        /// <param name="Ativo"> Ativo ? NÃO : SIM.</param>
        private string getLogSetCancel(string id, bool Ativo) {
            System.Text.StringBuilder Log = new System.Text.StringBuilder();
            // Ativo is the inverse of the cancelled flag: true (the record is active again) logs
            // "NÃO", and false logs "SIM". Example: id "123" with Ativo false gives "Status de
            // Cancelado da " + strItem + " '123' alterado para 'SIM'.".
            Log.Append("Status de Cancelado da " + strItem +
                " '" + id + "'" + " alterado para '" + (Ativo ? "NÃO" : "SIM") + "'.");
            // The result is always one sentence ending in a period, with no trailing line break.
            return Log.ToString();
        }  }
}
