/*
 * Builds Portuguese change-log text for this record type. getLogUpdate compares an old and a new
 * instance field by field and writes one line for each field that differs, with a header line
 * placed on top. getLogUpdateAtivo writes a single status line from a name and a flag. Both
 * methods use the class's strItem member as the item label. Neither method touches the database;
 * each only returns a string.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo2122
    {
        /// <summary>
        /// OLD and NEW are dereferenced on every check with no null test, so both must be non-null.
        /// Output lines follow the order of the if blocks below, whatever order the fields changed
        /// in. If no field differs, the result is an empty string.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 OLD, SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 NEW)
        {
            // Each field line ends in "\n", so the finished text is one change per line.
            var Log = new System.Text.StringBuilder();

            if (OLD.Modelo != NEW.Modelo)
            {
                // Each field line has the form "<Field> do <strItem lower-cased> alterado de
                // '<old>' para '<new>'." For example, if strItem is "Serviço" and Modelo goes from
                // 1 to 2, the line is "Modelo do serviço alterado de '1' para '2'."
                Log.Append($"Modelo do {strItem.ToLower()} alterado de '{OLD.Modelo.ToString()}' para '{NEW.Modelo.ToString()}'.\n");
            }

            if (OLD.TipoAssinante != NEW.TipoAssinante)
            {
                Log.Append($"TipoAssinante do {strItem.ToLower()} alterado de '{OLD.TipoAssinante.ToString()}' para '{NEW.TipoAssinante.ToString()}'.\n");
            }

            if (OLD.TipoUtilizacao != NEW.TipoUtilizacao)
            {
                Log.Append($"TipoUtilizacao do {strItem.ToLower()} alterado de '{OLD.TipoUtilizacao.ToString()}' para '{NEW.TipoUtilizacao.ToString()}'.\n");
            }

            // Interpolation calls ToString on its own, so the fields written here without an
            // explicit ToString produce the same kind of text as the others.
            if (OLD.Codigo != NEW.Codigo)
            {
                Log.Append($"Codigo do {strItem.ToLower()} alterado de '{OLD.Codigo}' para '{NEW.Codigo}'.\n");
            }

            if (OLD.Descricao != NEW.Descricao)
            {
                Log.Append($"Descricao do {strItem.ToLower()} alterado de '{OLD.Descricao}' para '{NEW.Descricao}'.\n");
            }

            if (OLD.Unidade != NEW.Unidade)
            {
                Log.Append($"Unidade do {strItem.ToLower()} alterado de '{OLD.Unidade}' para '{NEW.Unidade}'.\n");
            }            

            if (OLD.ValorSugerido != NEW.ValorSugerido)
            {
                Log.Append($"ValorSugerido do {strItem.ToLower()} alterado de '{OLD.ValorSugerido.ToString()}' para '{NEW.ValorSugerido.ToString()}'.\n");
            }

            if (OLD.IncideBaseCalculoOrServIsento != NEW.IncideBaseCalculoOrServIsento)
            {
                Log.Append($"IncideBaseCalculoOrServIsento do {strItem.ToLower()} alterado de '{OLD.IncideBaseCalculoOrServIsento.ToString()}' para '{NEW.IncideBaseCalculoOrServIsento.ToString()}'.\n");
            }

            if (OLD.ReducaoBC != NEW.ReducaoBC)
            {
                Log.Append($"ReducaoBC do {strItem.ToLower()} alterado de '{OLD.ReducaoBC.ToString()}' para '{NEW.ReducaoBC.ToString()}'.\n");
            }

            if (OLD.AliquotaICMS != NEW.AliquotaICMS)
            {
                Log.Append($"AliquotaICMS do {strItem.ToLower()} alterado de '{OLD.AliquotaICMS.ToString()}' para '{NEW.AliquotaICMS.ToString()}'.\n");
            }

            if (OLD.ClassificacaoModelo2122 != NEW.ClassificacaoModelo2122)
            {
                Log.Append($"ClassificacaoModelo2122 do {strItem.ToLower()} alterado de '{OLD.ClassificacaoModelo2122.ToString()}' para '{NEW.ClassificacaoModelo2122.ToString()}'.\n");
            }

            if (OLD.AliqValorAproxTribFederais != NEW.AliqValorAproxTribFederais)
            {
                Log.Append($"AliqValorAproxTribFederais do {strItem.ToLower()} alterado de '{OLD.AliqValorAproxTribFederais.ToString()}' para '{NEW.AliqValorAproxTribFederais.ToString()}'.\n");
            }

            if (OLD.AliqValorAproxTribEstaduais != NEW.AliqValorAproxTribEstaduais)
            {
                Log.Append($"AliqValorAproxTribEstaduais do {strItem.ToLower()} alterado de '{OLD.AliqValorAproxTribEstaduais.ToString()}' para '{NEW.AliqValorAproxTribEstaduais.ToString()}'.\n");
            }

            if (OLD.AliqValorAproxTribMunicipais != NEW.AliqValorAproxTribMunicipais)
            {
                Log.Append($"AliqValorAproxTribMunicipais do {strItem.ToLower()} alterado de '{OLD.AliqValorAproxTribMunicipais.ToString()}' para '{NEW.AliqValorAproxTribMunicipais.ToString()}'.\n");
            }

            // The field checks from here on use the same != test and the same message pattern, one
            // line per differing field.
            if (OLD.GrupoSiciBanda != NEW.GrupoSiciBanda)
            {
                Log.Append($"GrupoSiciBanda do {strItem.ToLower()} alterado de '{OLD.GrupoSiciBanda.ToString()}' para '{NEW.GrupoSiciBanda.ToString()}'.\n");
            }

            if (OLD.GrupoSiciTecnologia != NEW.GrupoSiciTecnologia)
            {
                Log.Append($"GrupoSiciTecnologia do {strItem.ToLower()} alterado de '{OLD.GrupoSiciTecnologia.ToString()}' para '{NEW.GrupoSiciTecnologia.ToString()}'.\n");
            }

            if (OLD.QtdeSiciBanda != NEW.QtdeSiciBanda)
            {
                Log.Append($"QtdeSiciBanda do {strItem.ToLower()} alterado de '{OLD.QtdeSiciBanda.ToString()}' para '{NEW.QtdeSiciBanda.ToString()}'.\n");
            }

            if (OLD.QtdeSiciBandaDedicada != NEW.QtdeSiciBandaDedicada)
            {
                Log.Append($"QtdeSiciBandaDedicada do {strItem.ToLower()} alterado de '{OLD.QtdeSiciBandaDedicada.ToString()}' para '{NEW.QtdeSiciBandaDedicada.ToString()}'.\n");
            }

            if (OLD.QtdeFaturada != NEW.QtdeFaturada)
            {
                Log.Append($"QtdeFaturada do {strItem.ToLower()} alterado de '{OLD.QtdeFaturada.ToString()}' para '{NEW.QtdeFaturada.ToString()}'.\n");
            }

            if (OLD.TarifaAplicada != NEW.TarifaAplicada)
            {
                Log.Append($"TarifaAplicada do {strItem.ToLower()} alterado de '{OLD.TarifaAplicada.ToString()}' para '{NEW.TarifaAplicada.ToString()}'.\n");
            }

            if (OLD.AliquotaPISPASEP != NEW.AliquotaPISPASEP)
            {
                Log.Append($"AliquotaPISPASEP do {strItem.ToLower()} alterado de '{OLD.AliquotaPISPASEP.ToString()}' para '{NEW.AliquotaPISPASEP.ToString()}'.\n");
            }

            if (OLD.AliquotaCOFINS != NEW.AliquotaCOFINS)
            {
                Log.Append($"AliquotaCOFINS do {strItem.ToLower()} alterado de '{OLD.AliquotaCOFINS.ToString()}' para '{NEW.AliquotaCOFINS.ToString()}'.\n");
            }

            // Like Codigo, Descricao and Unidade, TipoIsencao and CST below are interpolated
            // directly rather than through ToString.
            if (OLD.TipoIsencao != NEW.TipoIsencao)
            {
                Log.Append($"TipoIsencao do {strItem.ToLower()} alterado de '{OLD.TipoIsencao}' para '{NEW.TipoIsencao}'.\n");
            }

            if (OLD.CST != NEW.CST)
            {
                Log.Append($"CST do {strItem.ToLower()} alterado de '{OLD.CST}' para '{NEW.CST}'.\n");
            }

            if (OLD.GrupoDiciTipoProduto != NEW.GrupoDiciTipoProduto)
            {
                Log.Append($"GrupoDiciTipoProduto do {strItem.ToLower()} alterado de '{OLD.GrupoDiciTipoProduto.ToString()}' para '{NEW.GrupoDiciTipoProduto.ToString()}'.\n");
            }

            if (OLD.GrupoDiciMeioAcesso != NEW.GrupoDiciMeioAcesso)
            {
                Log.Append($"GrupoDiciMeioAcesso do {strItem.ToLower()} alterado de '{OLD.GrupoDiciMeioAcesso.ToString()}' para '{NEW.GrupoDiciMeioAcesso.ToString()}'.\n");
            }

            if (OLD.GrupoDiciTipoAtendimento != NEW.GrupoDiciTipoAtendimento)
            {
                Log.Append($"GrupoDiciTipoAtendimento do {strItem.ToLower()} alterado de '{OLD.GrupoDiciTipoAtendimento.ToString()}' para '{NEW.GrupoDiciTipoAtendimento.ToString()}'.\n");
            }

            if (OLD.GrupoDiciTipoTecnologia != NEW.GrupoDiciTipoTecnologia)
            {
                Log.Append($"GrupoDiciTipoTecnologia do {strItem.ToLower()} alterado de '{OLD.GrupoDiciTipoTecnologia.ToString()}' para '{NEW.GrupoDiciTipoTecnologia.ToString()}'.\n");
            }


            // Ativo is used as a bool in the ternary, so the line shows ATIVO or INATIVO instead
            // of True or False. This message keeps strItem's original case and names the record by
            // OLD.Descricao. If Descricao changed in the same update, this line shows the old
            // description while the header shows the new one.
            if (OLD.Ativo != NEW.Ativo)
            {
                Log.Append($"Status do {strItem} '{OLD.Descricao}' alterado para '{(NEW.Ativo ? "ATIVO" : "INATIVO")}'.\n");
            }

            // The header is added only after at least one line has been appended, so a record with
            // no changes still gives "". Insert(0, ...) puts the header above every field line,
            // for example "Serviço 'Plano A' alterado:\n" followed by the changes.
            if (Log.ToString() != "")
            {
                Log.Insert(0, $"{strItem} '" + NEW.Descricao + "' alterado:\n");
            }

            // An empty result is how a caller can tell that the two instances matched on every
            // compared field.
            return Log.ToString();
        }


        /// <summary>
        /// Produces the same status sentence as the Ativo branch of getLogUpdate, built from the
        /// caller's Nome instead of a Descricao field. Unlike the lines from getLogUpdate, it has
        /// no trailing "\n" and no header line.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            var Log = new System.Text.StringBuilder();
            // Example: with strItem "Serviço", Nome "Plano A" and Ativo false, the result is
            // "Status do Serviço 'Plano A' alterado para 'INATIVO'."
            Log.Append($"Status do {strItem} '{Nome}' alterado para '{(Ativo ? "ATIVO" : "INATIVO")}'.");
            return Log.ToString();
        }


    }
}
