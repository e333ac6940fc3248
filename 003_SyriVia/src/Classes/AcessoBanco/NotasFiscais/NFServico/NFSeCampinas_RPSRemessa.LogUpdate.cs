/*
 * Builds a readable change log for one remittance record by comparing an old and a new snapshot of
 * the data-access object field by field. For each compared field whose values differ, it appends
 * one line that names the field, lower-cases the class's strItem label, and quotes the old and new
 * values. Fields are checked in a fixed order, and that order is the order of the lines in the
 * result. Only if at least one difference was found does it insert a header line, built from
 * strItem and the new snapshot's NFSeCampinas_RPSRemessaID, at the top. It returns an empty string
 * when nothing differs.
 */
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using System;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    /// <summary>
    /// Funcionalidade: Fazer acesso dos parametros do NFSeCampinas_RPSRemessa no sistema como um todo
    /// </summary>
    public partial class NFSeCampinas_RPSRemessa
    {
        #region ++++ AUXILIAR ++++

        /// <summary>
        /// Both parameters use the fully qualified data-access type because the enclosing partial
        /// class is also named NFSeCampinas_RPSRemessa, and the short name would resolve to this
        /// class instead. OLD and NEW must both be non-null: the first comparison reads OLD.GUID
        /// and NEW.GUID, so a null snapshot throws a NullReferenceException before any text is
        /// produced.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa NEW)
        {
            // Every appended line ends with "\n", so the finished text has one difference per line
            // and a trailing newline after the last one.
            StringBuilder log = new StringBuilder();
            // Each check uses the field type's own != operator. For string fields that is an
            // ordinal, case-sensitive value comparison, so changing "abc" to "ABC" is logged, and
            // null versus "" also counts as a change.
            if (OLD.GUID != NEW.GUID)
            {
                // strItem.ToLower() is evaluated again for every changed field and follows the
                // current culture. With a hypothetical strItem of "RPS", a changed GUID from a to
                // b yields: GUID do rps alterado de 'a' para 'b'.
                log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.EmpresaID != NEW.EmpresaID)
            {
                log.Append("EmpresaID do " + strItem.ToLower() + " alterado de '" + OLD.EmpresaID.ToString() + "' para '" + NEW.EmpresaID.ToString() + "'.\n");
            }
            if (OLD.CPFCNPJPrestador != NEW.CPFCNPJPrestador)
            {
                // Values concatenated without ToString() go through C# string concatenation, which
                // renders null as empty text. A field that goes from null to "" is therefore
                // logged as alterado de '' para ''. The same holds for the other plainly
                // concatenated fields below.
                log.Append("CPFCNPJPrestador do " + strItem.ToLower() + " alterado de '" + OLD.CPFCNPJPrestador + "' para '" + NEW.CPFCNPJPrestador + "'.\n");
            }
            if (OLD.RazaoSocialPrestador != NEW.RazaoSocialPrestador)
            {
                log.Append("RazaoSocialPrestador do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocialPrestador + "' para '" + NEW.RazaoSocialPrestador + "'.\n");
            }
            if (OLD.InscricaoMunicipalPrestador != NEW.InscricaoMunicipalPrestador)
            {
                log.Append("InscricaoMunicipalPrestador do " + strItem.ToLower() + " alterado de '" + OLD.InscricaoMunicipalPrestador + "' para '" + NEW.InscricaoMunicipalPrestador + "'.\n");
            }
            if (OLD.DDDPrestador != NEW.DDDPrestador)
            {
                log.Append("DDDPrestador do " + strItem.ToLower() + " alterado de '" + OLD.DDDPrestador + "' para '" + NEW.DDDPrestador + "'.\n");
            }
            if (OLD.TelefonePrestador != NEW.TelefonePrestador)
            {
                log.Append("TelefonePrestador do " + strItem.ToLower() + " alterado de '" + OLD.TelefonePrestador + "' para '" + NEW.TelefonePrestador + "'.\n");
            }
            // From here on, the customer's identity, contact and address fields follow the same
            // pattern as the provider block above. Each one gets a separate line, so a full
            // address change can add many lines.
            if (OLD.CPFCNPJTomador != NEW.CPFCNPJTomador)
            {
                log.Append("CPFCNPJTomador do " + strItem.ToLower() + " alterado de '" + OLD.CPFCNPJTomador + "' para '" + NEW.CPFCNPJTomador + "'.\n");
            }
            if (OLD.RazaoSocialTomador != NEW.RazaoSocialTomador)
            {
                log.Append("RazaoSocialTomador do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocialTomador + "' para '" + NEW.RazaoSocialTomador + "'.\n");
            }
            if (OLD.InscricaoMunicipalTomador != NEW.InscricaoMunicipalTomador)
            {
                log.Append("InscricaoMunicipalTomador do " + strItem.ToLower() + " alterado de '" + OLD.InscricaoMunicipalTomador + "' para '" + NEW.InscricaoMunicipalTomador + "'.\n");
            }
            if (OLD.DocTomadorEstrangeiro != NEW.DocTomadorEstrangeiro)
            {
                log.Append("DocTomadorEstrangeiro do " + strItem.ToLower() + " alterado de '" + OLD.DocTomadorEstrangeiro + "' para '" + NEW.DocTomadorEstrangeiro + "'.\n");
            }
            if (OLD.DDDTomador != NEW.DDDTomador)
            {
                log.Append("DDDTomador do " + strItem.ToLower() + " alterado de '" + OLD.DDDTomador + "' para '" + NEW.DDDTomador + "'.\n");
            }
            if (OLD.TelefoneTomador != NEW.TelefoneTomador)
            {
                log.Append("TelefoneTomador do " + strItem.ToLower() + " alterado de '" + OLD.TelefoneTomador + "' para '" + NEW.TelefoneTomador + "'.\n");
            }
            if (OLD.TipoLogradouroTomador != NEW.TipoLogradouroTomador)
            {
                log.Append("TipoLogradouroTomador do " + strItem.ToLower() + " alterado de '" + OLD.TipoLogradouroTomador + "' para '" + NEW.TipoLogradouroTomador + "'.\n");
            }
            if (OLD.LogradouroTomador != NEW.LogradouroTomador)
            {
                log.Append("LogradouroTomador do " + strItem.ToLower() + " alterado de '" + OLD.LogradouroTomador + "' para '" + NEW.LogradouroTomador + "'.\n");
            }
            if (OLD.NumeroEnderecoTomador != NEW.NumeroEnderecoTomador)
            {
                log.Append("NumeroEnderecoTomador do " + strItem.ToLower() + " alterado de '" + OLD.NumeroEnderecoTomador + "' para '" + NEW.NumeroEnderecoTomador + "'.\n");
            }
            if (OLD.ComplementoEnderecoTomador != NEW.ComplementoEnderecoTomador)
            {
                log.Append("ComplementoEnderecoTomador do " + strItem.ToLower() + " alterado de '" + OLD.ComplementoEnderecoTomador + "' para '" + NEW.ComplementoEnderecoTomador + "'.\n");
            }
            if (OLD.TipoBairroTomador != NEW.TipoBairroTomador)
            {
                log.Append("TipoBairroTomador do " + strItem.ToLower() + " alterado de '" + OLD.TipoBairroTomador + "' para '" + NEW.TipoBairroTomador + "'.\n");
            }
            if (OLD.BairroTomador != NEW.BairroTomador)
            {
                log.Append("BairroTomador do " + strItem.ToLower() + " alterado de '" + OLD.BairroTomador + "' para '" + NEW.BairroTomador + "'.\n");
            }
            if (OLD.CidadeTomador != NEW.CidadeTomador)
            {
                log.Append("CidadeTomador do " + strItem.ToLower() + " alterado de '" + OLD.CidadeTomador + "' para '" + NEW.CidadeTomador + "'.\n");
            }
            // The description fields such as CidadeTomadorDescricao are compared independently of
            // their code fields, so a change to both the code and the description produces two
            // lines.
            if (OLD.CidadeTomadorDescricao != NEW.CidadeTomadorDescricao)
            {
                log.Append("CidadeTomadorDescricao do " + strItem.ToLower() + " alterado de '" + OLD.CidadeTomadorDescricao + "' para '" + NEW.CidadeTomadorDescricao + "'.\n");
            }
            if (OLD.CEPTomador != NEW.CEPTomador)
            {
                log.Append("CEPTomador do " + strItem.ToLower() + " alterado de '" + OLD.CEPTomador + "' para '" + NEW.CEPTomador + "'.\n");
            }
            if (OLD.EmailTomador != NEW.EmailTomador)
            {
                log.Append("EmailTomador do " + strItem.ToLower() + " alterado de '" + OLD.EmailTomador + "' para '" + NEW.EmailTomador + "'.\n");
            }
            if (OLD.CodigoAtividade != NEW.CodigoAtividade)
            {
                log.Append("CodigoAtividade do " + strItem.ToLower() + " alterado de '" + OLD.CodigoAtividade + "' para '" + NEW.CodigoAtividade + "'.\n");
            }
            // Fields formatted with explicit ToString() use the current culture for numbers. For a
            // decimal rate of 0.05, for example, the text can read '0,05' or '0.05' depending on
            // the thread culture, so the log text is not culture-neutral.
            if (OLD.AliquotaAtividade != NEW.AliquotaAtividade)
            {
                log.Append("AliquotaAtividade do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaAtividade.ToString() + "' para '" + NEW.AliquotaAtividade.ToString() + "'.\n");
            }
            if (OLD.TipoRecolhimento != NEW.TipoRecolhimento)
            {
                log.Append("TipoRecolhimento do " + strItem.ToLower() + " alterado de '" + OLD.TipoRecolhimento.ToString() + "' para '" + NEW.TipoRecolhimento.ToString() + "'.\n");
            }
            if (OLD.MunicipioPrestacao != NEW.MunicipioPrestacao)
            {
                log.Append("MunicipioPrestacao do " + strItem.ToLower() + " alterado de '" + OLD.MunicipioPrestacao + "' para '" + NEW.MunicipioPrestacao + "'.\n");
            }
            if (OLD.MunicipioPrestacaoDescricao != NEW.MunicipioPrestacaoDescricao)
            {
                log.Append("MunicipioPrestacaoDescricao do " + strItem.ToLower() + " alterado de '" + OLD.MunicipioPrestacaoDescricao + "' para '" + NEW.MunicipioPrestacaoDescricao + "'.\n");
            }
            if (OLD.Operacao != NEW.Operacao)
            {
                log.Append("Operacao do " + strItem.ToLower() + " alterado de '" + OLD.Operacao.ToString() + "' para '" + NEW.Operacao.ToString() + "'.\n");
            }
            if (OLD.Tributacao != NEW.Tributacao)
            {
                log.Append("Tributacao do " + strItem.ToLower() + " alterado de '" + OLD.Tributacao.ToString() + "' para '" + NEW.Tributacao.ToString() + "'.\n");
            }
            // The tax amounts and then the tax rates are each compared exactly by value. Any tiny
            // difference, such as 10.00 versus 10.001, is logged.
            if (OLD.ValorPIS != NEW.ValorPIS)
            {
                log.Append("ValorPIS do " + strItem.ToLower() + " alterado de '" + OLD.ValorPIS.ToString() + "' para '" + NEW.ValorPIS.ToString() + "'.\n");
            }
            if (OLD.ValorCOFINS != NEW.ValorCOFINS)
            {
                log.Append("ValorCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.ValorCOFINS.ToString() + "' para '" + NEW.ValorCOFINS.ToString() + "'.\n");
            }
            if (OLD.ValorINSS != NEW.ValorINSS)
            {
                log.Append("ValorINSS do " + strItem.ToLower() + " alterado de '" + OLD.ValorINSS.ToString() + "' para '" + NEW.ValorINSS.ToString() + "'.\n");
            }
            if (OLD.ValorIR != NEW.ValorIR)
            {
                log.Append("ValorIR do " + strItem.ToLower() + " alterado de '" + OLD.ValorIR.ToString() + "' para '" + NEW.ValorIR.ToString() + "'.\n");
            }
            if (OLD.ValorCSLL != NEW.ValorCSLL)
            {
                log.Append("ValorCSLL do " + strItem.ToLower() + " alterado de '" + OLD.ValorCSLL.ToString() + "' para '" + NEW.ValorCSLL.ToString() + "'.\n");
            }
            if (OLD.AliquotaPIS != NEW.AliquotaPIS)
            {
                log.Append("AliquotaPIS do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaPIS.ToString() + "' para '" + NEW.AliquotaPIS.ToString() + "'.\n");
            }
            if (OLD.AliquotaCOFINS != NEW.AliquotaCOFINS)
            {
                log.Append("AliquotaCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaCOFINS.ToString() + "' para '" + NEW.AliquotaCOFINS.ToString() + "'.\n");
            }
            if (OLD.AliquotaINSS != NEW.AliquotaINSS)
            {
                log.Append("AliquotaINSS do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaINSS.ToString() + "' para '" + NEW.AliquotaINSS.ToString() + "'.\n");
            }
            if (OLD.AliquotaIR != NEW.AliquotaIR)
            {
                log.Append("AliquotaIR do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaIR.ToString() + "' para '" + NEW.AliquotaIR.ToString() + "'.\n");
            }
            if (OLD.AliquotaCSLL != NEW.AliquotaCSLL)
            {
                log.Append("AliquotaCSLL do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaCSLL.ToString() + "' para '" + NEW.AliquotaCSLL.ToString() + "'.\n");
            }
            // The RPS identification fields (description, type, series, number, issue date and
            // status) are logged one per line in this order, so a renumbering shows up as separate
            // lines for series and number.
            if (OLD.DescricaoRPS != NEW.DescricaoRPS)
            {
                log.Append("DescricaoRPS do " + strItem.ToLower() + " alterado de '" + OLD.DescricaoRPS + "' para '" + NEW.DescricaoRPS + "'.\n");
            }
            if (OLD.TipoRPS != NEW.TipoRPS)
            {
                log.Append("TipoRPS do " + strItem.ToLower() + " alterado de '" + OLD.TipoRPS + "' para '" + NEW.TipoRPS + "'.\n");
            }
            if (OLD.SerieRPS != NEW.SerieRPS)
            {
                log.Append("SerieRPS do " + strItem.ToLower() + " alterado de '" + OLD.SerieRPS + "' para '" + NEW.SerieRPS + "'.\n");
            }
            if (OLD.NumeroRPS != NEW.NumeroRPS)
            {
                log.Append("NumeroRPS do " + strItem.ToLower() + " alterado de '" + OLD.NumeroRPS.ToString() + "' para '" + NEW.NumeroRPS.ToString() + "'.\n");
            }
            // Date fields are compared at full precision, so a change only in the time of day is
            // logged. The printed text uses the current culture's default date-and-time format,
            // which may hide sub-second differences that still triggered the line.
            if (OLD.DataEmissaoRPS != NEW.DataEmissaoRPS)
            {
                log.Append("DataEmissaoRPS do " + strItem.ToLower() + " alterado de '" + OLD.DataEmissaoRPS.ToString() + "' para '" + NEW.DataEmissaoRPS.ToString() + "'.\n");
            }
            if (OLD.SituacaoRPS != NEW.SituacaoRPS)
            {
                log.Append("SituacaoRPS do " + strItem.ToLower() + " alterado de '" + OLD.SituacaoRPS.ToString() + "' para '" + NEW.SituacaoRPS.ToString() + "'.\n");
            }
            // The substitution fields describe the replaced RPS and NFSe. They are compared like
            // the others, and a change in any one of them adds its own line.
            if (OLD.SerieRPSSubstituido != NEW.SerieRPSSubstituido)
            {
                log.Append("SerieRPSSubstituido do " + strItem.ToLower() + " alterado de '" + OLD.SerieRPSSubstituido + "' para '" + NEW.SerieRPSSubstituido + "'.\n");
            }
            if (OLD.NumeroRPSSubstituido != NEW.NumeroRPSSubstituido)
            {
                log.Append("NumeroRPSSubstituido do " + strItem.ToLower() + " alterado de '" + OLD.NumeroRPSSubstituido.ToString() + "' para '" + NEW.NumeroRPSSubstituido.ToString() + "'.\n");
            }
            if (OLD.NumeroNFSeSubstituida != NEW.NumeroNFSeSubstituida)
            {
                log.Append("NumeroNFSeSubstituida do " + strItem.ToLower() + " alterado de '" + OLD.NumeroNFSeSubstituida.ToString() + "' para '" + NEW.NumeroNFSeSubstituida.ToString() + "'.\n");
            }
            if (OLD.DataEmissaoNFSeSubstituida != NEW.DataEmissaoNFSeSubstituida)
            {
                log.Append("DataEmissaoNFSeSubstituida do " + strItem.ToLower() + " alterado de '" + OLD.DataEmissaoNFSeSubstituida.ToString() + "' para '" + NEW.DataEmissaoNFSeSubstituida.ToString() + "'.\n");
            }
            if (OLD.SeriePrestacao != NEW.SeriePrestacao)
            {
                log.Append("SeriePrestacao do " + strItem.ToLower() + " alterado de '" + OLD.SeriePrestacao.ToString() + "' para '" + NEW.SeriePrestacao.ToString() + "'.\n");
            }
            // Assinatura is concatenated in full, so whatever length this field holds is copied
            // twice (old and new) into the log line.
            if (OLD.Assinatura != NEW.Assinatura)
            {
                log.Append("Assinatura do " + strItem.ToLower() + " alterado de '" + OLD.Assinatura + "' para '" + NEW.Assinatura + "'.\n");
            }
            if (OLD.MotCancelamento != NEW.MotCancelamento)
            {
                log.Append("MotCancelamento do " + strItem.ToLower() + " alterado de '" + OLD.MotCancelamento + "' para '" + NEW.MotCancelamento + "'.\n");
            }
            if (OLD.CpfCnpjINTermediario != NEW.CpfCnpjINTermediario)
            {
                log.Append("CpfCnpjINTermediario do " + strItem.ToLower() + " alterado de '" + OLD.CpfCnpjINTermediario + "' para '" + NEW.CpfCnpjINTermediario + "'.\n");
            }
            // CadastroID and DataCadastro are compared like any editable field, so an update that
            // rewrites them is reported too.
            if (OLD.CadastroID != NEW.CadastroID)
            {
                log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }
            if (OLD.TipoAmbiente != NEW.TipoAmbiente)
            {
                log.Append("TipoAmbiente do " + strItem.ToLower() + " alterado de '" + OLD.TipoAmbiente.ToString() + "' para '" + NEW.TipoAmbiente.ToString() + "'.\n");
            }
            // For bool flags, ToString() prints "True" or "False", giving lines such as: Enviada
            // do rps alterado de 'False' para 'True'.
            if (OLD.Enviada != NEW.Enviada)
            {
                log.Append("Enviada do " + strItem.ToLower() + " alterado de '" + OLD.Enviada.ToString() + "' para '" + NEW.Enviada.ToString() + "'.\n");
            }
            if (OLD.ComErro != NEW.ComErro)
            {
                log.Append("ComErro do " + strItem.ToLower() + " alterado de '" + OLD.ComErro.ToString() + "' para '" + NEW.ComErro.ToString() + "'.\n");
            }
            if (OLD.Cancelar != NEW.Cancelar)
            {
                log.Append("Cancelar do " + strItem.ToLower() + " alterado de '" + OLD.Cancelar.ToString() + "' para '" + NEW.Cancelar.ToString() + "'.\n");
            }
            if (OLD.Cancelada != NEW.Cancelada)
            {
                log.Append("Cancelada do " + strItem.ToLower() + " alterado de '" + OLD.Cancelada.ToString() + "' para '" + NEW.Cancelada.ToString() + "'.\n");
            }
            // The cancellation fields are logged independently of the Cancelar and Cancelada flags
            // above, so marking a record cancelled can add several lines at once (flag, ID, date,
            // reason and verification code).
            if (OLD.CanceladaID != NEW.CanceladaID)
            {
                log.Append("CanceladaID do " + strItem.ToLower() + " alterado de '" + OLD.CanceladaID.ToString() + "' para '" + NEW.CanceladaID.ToString() + "'.\n");
            }
            if (OLD.CanceladaData != NEW.CanceladaData)
            {
                log.Append("CanceladaData do " + strItem.ToLower() + " alterado de '" + OLD.CanceladaData.ToString() + "' para '" + NEW.CanceladaData.ToString() + "'.\n");
            }
            if (OLD.CanceladaMotivo != NEW.CanceladaMotivo)
            {
                log.Append("CanceladaMotivo do " + strItem.ToLower() + " alterado de '" + OLD.CanceladaMotivo + "' para '" + NEW.CanceladaMotivo + "'.\n");
            }
            if (OLD.CodigoVerificacaoCancelamento != NEW.CodigoVerificacaoCancelamento)
            {
                log.Append("CodigoVerificacaoCancelamento do " + strItem.ToLower() + " alterado de '" + OLD.CodigoVerificacaoCancelamento + "' para '" + NEW.CodigoVerificacaoCancelamento + "'.\n");
            }
            // This is the last compared field. NFSeCampinas_RPSRemessaID is not among the compared
            // fields, so a difference in the ID itself never appears as a line. It only identifies
            // the record in the header.
            if (OLD.NFSeSyncEnvioAutomatico != NEW.NFSeSyncEnvioAutomatico)
            {
                log.Append("NFSeSyncEnvioAutomatico do " + strItem.ToLower() + " alterado de '" + OLD.NFSeSyncEnvioAutomatico.ToString() + "' para '" + NEW.NFSeSyncEnvioAutomatico.ToString() + "'.\n");
            }
            // The empty test decides whether a header is needed. When no field differed, the
            // builder stays empty, no header is added, and the method returns "".
            if (log.ToString() != "")
            {
                // Inserting at index 0 puts the header before the difference lines already
                // collected. The header uses strItem without lower-casing and takes the ID from
                // NEW, not OLD. For example, with a hypothetical strItem of "RPS" and ID 42, the
                // text starts: RPS '42' alterado: followed by a newline and the field lines.
                log.Insert(0, strItem + " '" + NEW.NFSeCampinas_RPSRemessaID.ToString() + "' alterado:\n");
            }
            // The result is either empty, meaning no compared field changed, or the header plus
            // one line per difference. A caller can test for an empty string to decide whether
            // anything needs recording.
            return log.ToString();
        }
        #endregion
    }
}
