/*
 * Sends NFCom model 62 invoices and cancels them, one invoice at a time. For sending, pending rows
 * are read from a cache query (or supplied by the caller) and filtered by company and invoice-id
 * lists. The invoice's A1 certificate is then checked. Each invoice either gets a rejection
 * recorded or becomes a one-note batch whose XML is written under temp and sent. The batch's
 * response event, lote_MsgRetorno, moves the folder to guarda and records authorization, duplicity
 * recovery or rejection. Cancellation sends one event request per invoice and setProtocoloEvento
 * persists the return. Per-invoice fields (user, data access, folders, emitter data) are
 * overwritten for each invoice, so CriarUsuarioBO and setPastasNFCom must run before the
 * certificate checks, PreparaEnvio and the send.
 */
using NFModelo62_lib.SEFAZ;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using SyriVia.Classes.Funcoes.CertLib;
using SyriVia.Services.XmlFiscal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using NFModelo62_ErrosDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros;
using NFModelo62_EnvioDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio;

namespace NFModelo62_lib
{
    /// <summary>
    /// Instance fields describe the invoice currently being processed and are replaced at the start
    /// of each invoice, so the loops below handle invoices in sequence and the response handler
    /// reads whatever values they held when it ran.
    /// </summary>
    public class GerarLote
    {
        private int _EmpresaID;

        /// <summary>
        /// User context passed to every data-access constructor; rebuilt from each invoice by
        /// CriarUsuarioBO and read again when lote_MsgRetorno starts.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Data-access objects are recreated for each invoice with the current _userBO, so their
        /// writes carry that invoice's company and user.
        /// </summary>
        private NFModelo62 _dtNFModelo62;
        private NFModelo62GetNFe _dtNFModelo62GetNFe;
        private NFModelo62_Erros _dtNFModelo62_Erros;
        private NFModelo62_Envio _dtNFModelo62_Envio;

        /// <summary>
        /// Uses the cached CadastroID when positive and falls back to the system sync user
        /// otherwise; for example, CadastroID 17 gives UserID 17, while 0 (the cancellation query's
        /// default for a missing or DBNull column) gives SyncUserIDSistema.
        /// </summary>
        private UsuarioBO CriarUsuarioBO(NFComCache cache)
        {
            return new UsuarioBO { EmpresaID = cache.EmpresaID, UserID = cache.CadastroID > 0 ? cache.CadastroID : SyriVia.Utils.SyncUserIDSistema };
        }

        /// <summary>
        /// Root folder for the per-CNPJ "xmls" directory; when left null, setPastasNFCom falls back
        /// to Utils.DataPath().
        /// </summary>
        public string RaizXmlEventos { get; set; }

        /// <summary>
        /// Per-CNPJ folders: temp holds batches being built, guarda receives them after a response,
        /// xmls receives processed and event XML; all are set by setPastasNFCom.
        /// </summary>
        private string _tempNFCom = "";
        private string _guardaNFCom = "";
        private string _portalNFCom = "";
        private string _xmlPathNFCom = "";

        /// <summary>
        /// Version stamped on every batch, serializer and envio row written by this class.
        /// </summary>
        private string _versao = "1.00";

        private string _EmitenteCNPJ = "";
        private string _EmitenteUF = "";
        /// <summary>
        /// Set only in Gerar; lote_MsgRetorno reads it for the duplicity consultation, so it
        /// reflects the last invoice Gerar prepared.
        /// </summary>
        private eAmbienteNFCom _AmbienteNFCom;
        private int _EmitenteCodMunicipio;

        /// <summary>
        /// Filter lists: an empty list applies no filter. EmpresaIDs keeps only listed companies
        /// and EmpresaIDsNao drops listed ones. NotaFiscalIDsEnvio applies only to GerarNF() and
        /// NotaFiscalIDsCancelamento only to GerarLoteCancelamento().
        /// </summary>
        public List<int> EmpresaIDs = new List<int>();
        public List<int> EmpresaIDsNao = new List<int>();
        public List<long> NotaFiscalIDsEnvio = new List<long>();
        public List<long> NotaFiscalIDsCancelamento = new List<long>();


        /// <summary>
        /// Builds the four folder paths for one emitter and creates any that are missing.
        /// </summary>
        private void setPastasNFCom(string CNPJ)
        {
            // Strips formatting so the folder name is digits only, e.g. "12.345.678/0001-90"
            // becomes "12345678000190".
            CNPJ = CNPJ.Replace(".", "").Replace("-", "").Replace("/", "").Replace(" ", "");

            // These three paths are joined by plain concatenation with no separator added after
            // DataPath(), while the xmls path below uses Path.Combine.
            _tempNFCom = string.Format("{0}temp\\{1}", Utils.DataPath(), CNPJ);
            _guardaNFCom = string.Format("{0}guarda\\{1}", Utils.DataPath(), CNPJ);
            _portalNFCom = string.Format("{0}portal\\{1}", Utils.DataPath(), CNPJ);
            _xmlPathNFCom = System.IO.Path.Combine(RaizXmlEventos ?? Utils.DataPath(), "xmls", CNPJ);

            // A failure to create a folder is only logged; the fields keep the new paths and the
            // caller goes on to use them.
            try
            {
                if (!System.IO.Directory.Exists(_tempNFCom))
                {
                    System.IO.Directory.CreateDirectory(_tempNFCom);
                }

                if (!System.IO.Directory.Exists(_guardaNFCom))
                {
                    System.IO.Directory.CreateDirectory(_guardaNFCom);
                }

                if (!System.IO.Directory.Exists(_portalNFCom))
                {
                    System.IO.Directory.CreateDirectory(_portalNFCom);
                }

                if (!System.IO.Directory.Exists(_xmlPathNFCom))
                {
                    System.IO.Directory.CreateDirectory(_xmlPathNFCom);
                }
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("{0} - Erro durante o serviço de Envio de NFCom 62: setPastasNFCom(): Erro: {1}", DateTime.Now, ex.Message));
                Log.Write("");
            }
        }

        /// <summary>
        /// Loads pending invoices from the cache query, applies the filter lists, maps each
        /// surviving row to an NFComCache and hands the list to the overload.
        /// </summary>
        public void GerarNF()
        {
            _dtNFModelo62GetNFe = new NFModelo62GetNFe();

            var tbNota = _dtNFModelo62GetNFe.CacheSelectByData();

            var notificacoes = new List<NFComCache>();

            if (tbNota != null)
            {
                if (tbNota.Rows.Count > 0)
                {
                    //preenchendo a entidade
                    foreach (DataRow item in tbNota.Rows)
                    {
                        // -- empresa no parametro
                        if (EmpresaIDs.Count > 0 && !EmpresaIDs.Contains(int.Parse(item["EmpresaID"].ToString())))
                        {
                            continue;
                        }
                        if (EmpresaIDsNao.Count > 0 && EmpresaIDsNao.Contains(int.Parse(item["EmpresaID"].ToString())))
                        {
                            continue;
                        }

                        // - notafiscalID no parametro
                        var notaID = long.Parse(item["NotaFiscalID"].ToString());
                        // Invoice-id filter for sending; with an empty list every row that passed
                        // the company filters is kept.
                        if (NotaFiscalIDsEnvio.Count > 0 && !NotaFiscalIDsEnvio.Contains(notaID))
                        {
                            continue;
                        }

                        // CadastroID is parsed unconditionally here, unlike the cancellation path,
                        // which tolerates a missing or DBNull column.
                        notificacoes.Add(new NFComCache
                        {
                            NotaFiscalID = notaID,
                            EmpresaID = int.Parse(item["EmpresaID"].ToString()),
                            TipoAmbiente = int.Parse(item["TipoAmbiente"].ToString()),
                            Emitente = item["Emitente"].ToString(),
                            EmitenteCNPJ = item["EmitenteCNPJ"].ToString(),
                            EmitenteUF = item["EmitenteUF"].ToString(),
                            EmitenteCodMunicipio = int.Parse(item["EmitenteCodMunicipio"].ToString()),
                            Serie = int.Parse(item["Serie"].ToString()),
                            NumeroNF = int.Parse(item["NumeroNF"].ToString()),
                            Certificado = item["Certificado"].ToString(),
                            CertificadoVencimento = item["CertificadoVencimento"].ToString(),
                            CadastroID = int.Parse(item["CadastroID"].ToString()),
                        });
                    }
                    // The table is disposed here only when it had rows.
                    tbNota.Dispose();
                }
            }

            // Both "no rows" and "all rows filtered out" end in the same log line.
            if (notificacoes.Count > 0)
            {
                GerarNF(notificacoes);
            }
            else
            {
                Log.Write(String.Format("{0} - Nenhuma nota 62 encontrada!", DateTime.Now));
                Log.Write("");
            }
        }

        /// <summary>
        /// Entry point for callers that already have the invoices. Null input and null items are
        /// skipped with a log line. Each invoice gets its own user context and then runs through
        /// Gerar. Gerar handles its known failures itself, but any other exception it raises stops
        /// the loop and leaves later invoices unprocessed.
        /// </summary>
        public void GerarNF(IEnumerable<NFComCache> notasPendentes)
        {
            if (notasPendentes == null)
            {
                Log.Write(String.Format("{0} - Nenhuma nota 62 encontrada!", DateTime.Now));
                Log.Write("");
                return;
            }

            // ToList reads the sequence once, so the count check and the loop see the same items.
            var notas = notasPendentes
                .Where(n => n != null)
                .ToList();

            if (notas.Count == 0)
            {
                Log.Write(String.Format("{0} - Nenhuma nota 62 encontrada!", DateTime.Now));
                Log.Write("");
                return;
            }

            foreach (var notafiscal in notas)
            {
                // Set before Gerar because Gerar's data-access constructors and the response
                // handler both read _userBO.
                _userBO = CriarUsuarioBO(notafiscal);

                Gerar(notafiscal);
            }
        }

        /// <summary>
        /// Prepares and sends one invoice. It resets per-invoice state and folders, finds the
        /// certificate by the stored subject name, and records the first failing check (S002, S003,
        /// S004, then S001 for expiry) as an error. Only when no check fails does it build and send
        /// the batch.
        /// </summary>
        private void Gerar(NFComCache notafiscal)
        {
            // Instancia todas as variaveis
            _dtNFModelo62GetNFe = new NFModelo62GetNFe();
            _dtNFModelo62 = new NFModelo62(_userBO);
            _dtNFModelo62_Erros = new NFModelo62_Erros(_userBO);
            _dtNFModelo62_Envio = new NFModelo62_Envio(_userBO);

            // Popula as variáveis para envio
            _EmpresaID = notafiscal.EmpresaID;
            _EmitenteCNPJ = notafiscal.EmitenteCNPJ;
            _EmitenteUF = notafiscal.EmitenteUF;
            _AmbienteNFCom = (eAmbienteNFCom)notafiscal.TipoAmbiente;
            _EmitenteCodMunicipio = notafiscal.EmitenteCodMunicipio;

            // Seta as pastas conforme o CNPJ
            setPastasNFCom(notafiscal.EmitenteCNPJ);

            // Pega o certificado selecionado no banco de dados
            var cert = new SyriVia.Classes.Funcoes.CertLib.GetCertificado().FindCertBySubjectNameLocalMachine(notafiscal.Certificado);

            // Faz a verificação do certificado
            var certificadoDate = DateTime.Now.AddDays(-1);

            // Order matters: an empty stored name gives S002, one of the three status texts gives
            // S003, and any other name without a certificate falls through to S004. Each case
            // writes the error, logs it and returns.
            if (notafiscal.Certificado == "" && cert == null)
            {
                // Erro de certificado não selecionado
                var erro = "S002 - Rejeição: Certificado não selecionado em 'Configurações'. Confira se o certificado A1 está ativo em configurações.";
                // Every failure path uses the flags (false, true), while an authorization in
                // lote_MsgRetorno uses (true, false).
                _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);

                _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                {
                    NotaFiscalID = notafiscal.NotaFiscalID,
                    DataErro = System.DateTime.Now,
                    Erro = erro,
                });

                Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erro));
                Log.Write("");

                return;
            }

            // The stored Certificado column can hold a status text instead of a subject name; that
            // text is copied into the S003 message.
            if ((notafiscal.Certificado == "Certificado Removido" || notafiscal.Certificado == "Certificado Vencido e Removido" || notafiscal.Certificado == "Senha inválida.") && cert == null)
            {
                // Erro de certificado não selecionado
                var erro = "S003 - Rejeição: " + notafiscal.Certificado + ". Reenvie o certificado A1 em configurações e tente novamente.";
                _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);

                _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                {
                    NotaFiscalID = notafiscal.NotaFiscalID,
                    DataErro = System.DateTime.Now,
                    Erro = erro,
                });

                Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erro));
                Log.Write("");

                return;
            }

            // Reached when a non-empty subject name was stored but no matching certificate was
            // found in the local machine store.
            if (cert == null)
            {
                // Erro de certificado não encontrado ou não selecionado em NFe -> configurações -> selecionar aba 'Certificados' e informar o certificado da empresa
                var erro = $"S004 - Rejeição: Certificado não localizado no repositório local. Reenvie o certificado A1 em configurações e tente novamente.";
                _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);

                _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                {
                    NotaFiscalID = notafiscal.NotaFiscalID,
                    DataErro = System.DateTime.Now,
                    Erro = erro,
                });

                Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erro));
                Log.Write("");

                return;
            }

            // Reads the expiry from the found certificate. If parsing fails, the method scans the
            // LocalMachine "My" store for a certificate whose Subject exactly equals the stored
            // name. If that finds nothing, certificadoDate keeps its default of yesterday, so the
            // S001 check below rejects the invoice as expired.
            try
            {
                Log.Write("Lendo Certificado...");
                Log.Write(cert.GetExpirationDateString());

                // GetExpirationDateString returns a local-culture string, which DateTime.Parse
                // reads with the current culture.
                certificadoDate = DateTime.Parse(cert.GetExpirationDateString());
            }
            catch (Exception ex)
            {
                string msg = $"Ocorreu um erro ao Ler o vencimento do Certificado\n\nDetalhe do erro:\n" + ex.Message;

                Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: {1}", DateTime.Now, msg));
                Log.Write(string.Format("\t{0}\n\t{1}", ex.Message, ex.StackTrace));
                Log.Write("");

                Log.Write("Lendo Certificado de outro formato...");
                // OpenExistingOnly makes Open fail rather than create the store; an exception here
                // is not caught by this method.
                var certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.OpenExistingOnly);

                foreach (X509Certificate2 c in certStore.Certificates)
                {
                    Log.Write(c.Subject);

                    // Exact, case-sensitive comparison with the stored name; on a match both the
                    // date and cert are replaced by that store entry.
                    if (c.Subject == notafiscal.Certificado)
                    {
                        certificadoDate = DateTime.Parse(c.GetExpirationDateString());
                        cert = c;

                        Log.Write("achou");
                        break;
                    }
                }

                certStore.Close();
                Log.Write("Passou a Leitura Certificado de outro formato");
            }

            // An empty erroNFe means every check passed and the invoice may be sent.
            string erroNFe = "";

            // Certificado vencido -->	Erro S001
            if (certificadoDate < DateTime.Now)
            {
                // An expiry earlier than the current moment, even by a minute, gives S001 with the
                // date shown as dd/MM/yyyy.
                erroNFe = string.Format("S001 - Rejeição: Certificado expirado. O certificado '{0}' expirou em {1:dd/MM/yyyy}, providencie a aquisição de outro o mais breve.", cert.Subject, certificadoDate);
            }

            Log.Write("2");

            // Tudo certo prosegue o envio
            if (erroNFe == "")
            {
                // PreparaEnvio builds the one-note batch and writes its XML to temp\<batch id>.
                LoteNFCom lote;

                try
                {
                    // Only NFComBeneficioFiscalException is turned into a recorded error here; any
                    // other exception from PreparaEnvio leaves Gerar and stops the caller's loop.
                    lote = PreparaEnvio(cert, notafiscal);
                }
                catch (NFComBeneficioFiscalException exBenef)
                {
                    _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);

                    _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                    {
                        NotaFiscalID = notafiscal.NotaFiscalID,
                        DataErro = System.DateTime.Now,
                        Erro = exBenef.Message,
                    });

                    Log.Write($"Erro ao preparar NFCom 62: EmpresaID: {notafiscal.EmpresaID} NotaFiscalID: {notafiscal.NotaFiscalID} Erro: {exBenef.Message}");

                    return;
                }

                // The handler is attached before sending, so the response is processed by
                // lote_MsgRetorno. That handler is async void, so its awaited consultation can
                // finish after Enviar has returned.
                lote.MsgRetorno += new IntegracaoNFComHandle(lote_MsgRetorno);

                try
                {
                    // PreparaEnvio adds exactly one NFCom, so a batch built by it always passes
                    // this check.
                    if (lote.lNFCom.Count > 0)
                    {
                        // Blocks on the asynchronous send so that invoices are sent one after
                        // another.
                        lote.Enviar(_AmbienteNFCom, lote.UF).GetAwaiter().GetResult();
                    }
                }
                catch (System.Exception ex)
                {
                    // A send failure is only logged with the batch id; the invoice is not marked
                    // with an error here.
                    Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: LoteID: {1} Erro: {2}", DateTime.Now, lote.Id, ex.Message));
                    Log.Write("");
                }
            }
            else
            {
                // Expired certificate: the S001 message is recorded just like the earlier
                // certificate errors.
                _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);
                _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                {
                    NotaFiscalID = notafiscal.NotaFiscalID,
                    DataErro = System.DateTime.Now,
                    Erro = erroNFe,
                });

                Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erroNFe));
                Log.Write("");

                return;
            }
        }

        /// <summary>
        /// Loads invoices awaiting cancellation, applies the company filters and
        /// NotaFiscalIDsCancelamento, and reads the extra columns the cancellation event needs
        /// (Chave, MotivoCancelamento, NumeroProtocolo).
        /// </summary>
        public async Task GerarLoteCancelamento()
        {
            _dtNFModelo62GetNFe = new NFModelo62GetNFe();

            var notificacoes = new List<NFComCache>();

            var tbNota = _dtNFModelo62GetNFe.CachePraCancelarSelectByData();

            if (tbNota != null)
            {
                if (tbNota.Rows.Count > 0)
                {
                    // Instancia o objeto usuarioBO
                    _userBO = new UsuarioBO();

                    //preenchendo a entidade
                    foreach (DataRow item in tbNota.Rows)
                    {
                        // Parsed once per row and reused by the filters and the cache object.
                        var empresaID = int.Parse(item["EmpresaID"].ToString());
                        var notaID = long.Parse(item["NotaFiscalID"].ToString());

                        // -- empresa no parametro
                        if (EmpresaIDs.Count > 0 && !EmpresaIDs.Contains(empresaID))
                        {
                            continue;
                        }
                        if (EmpresaIDsNao.Count > 0 && EmpresaIDsNao.Contains(empresaID))
                        {
                            continue;
                        }

                        // - notafiscalID no parametro
                        if (NotaFiscalIDsCancelamento.Count > 0 && !NotaFiscalIDsCancelamento.Contains(notaID))
                        {
                            continue;
                        }

                        // The motivo has "\r\n\r\n" and then "\r\n" removed, so "a\r\nb" becomes
                        // "ab". CadastroID falls back to 0 when the column is absent or DBNull,
                        // which CriarUsuarioBO maps to the system user.
                        notificacoes.Add(new NFComCache
                        {
                            NotaFiscalID = notaID,
                            EmpresaID = empresaID,
                            TipoAmbiente = int.Parse(item["TipoAmbiente"].ToString()),
                            Emitente = item["Emitente"].ToString(),
                            EmitenteCNPJ = item["EmitenteCNPJ"].ToString(),
                            EmitenteUF = item["EmitenteUF"].ToString(),
                            EmitenteCodMunicipio = int.Parse(item["EmitenteCodMunicipio"].ToString()),
                            Serie = int.Parse(item["Serie"].ToString()),
                            NumeroNF = int.Parse(item["NumeroNF"].ToString()),
                            Certificado = item["Certificado"].ToString(),
                            Chave = item["Chave"].ToString(),
                            Motivo = item["MotivoCancelamento"].ToString().Replace("\r\n\r\n", "").Replace("\r\n", ""),
                            NumeroProtocolo = item["NumeroProtocolo"].ToString(),
                            CadastroID = item.Table.Columns.Contains("CadastroID") && item["CadastroID"] != DBNull.Value
                                ? int.Parse(item["CadastroID"].ToString())
                                : 0
                        });
                    }
                }
            }
            // Runs even when the table is null, so a null result from the query is skipped here.
            tbNota?.Dispose();

            // With an empty list the overload's loop does nothing and, unlike GerarNF, nothing is
            // logged.
            await GerarLoteCancelamento(notificacoes);
        }

        /// <summary>
        /// Cancels each given invoice. It uses the same certificate checks as Gerar, with continue
        /// instead of return, then builds, sends and persists the cancellation event. With
        /// propagarFalhaTecnica true, a null request or any exception in the send block is rethrown
        /// and stops the remaining invoices. Otherwise those failures are logged and the loop moves
        /// on.
        /// </summary>
        public async Task GerarLoteCancelamento(IEnumerable<NFComCache> notasReservadas, bool propagarFalhaTecnica = false)
        {
            // A null sequence throws, unlike GerarNF, which only logs.
            if (notasReservadas == null) throw new ArgumentNullException(nameof(notasReservadas));

            foreach (var notafiscal in notasReservadas)
            {
                _userBO = CriarUsuarioBO(notafiscal);
                // Per-invoice data access, built with the user just created, so writes for this
                // cancellation carry its company and user.
                _dtNFModelo62 = new NFModelo62(_userBO);
                _dtNFModelo62_Erros = new NFModelo62_Erros(_userBO);
                _dtNFModelo62_Envio = new NFModelo62_Envio(_userBO);

                // Seta as pastas conforme o CNPJ
                setPastasNFCom(notafiscal.EmitenteCNPJ);

                // Pega o certificado selecionado no banco de dados
                var cert = new SyriVia.Classes.Funcoes.CertLib.GetCertificado().FindCertBySubjectNameLocalMachine(notafiscal.Certificado);

                // Faz a verificação do certificado
                var certificadoDate = DateTime.Now.AddDays(-1);

                // Certificate failures in the cancellation path are recorded with the same
                // Update_Enviada_ComErro flags and error table used for sending.
                if (notafiscal.Certificado == "" && cert == null)
                {
                    // Erro de certificado não selecionado
                    var erro = "S002 - Rejeição: Certificado não selecionado em 'Configurações'. Confira se o certificado A1 está ativo em configurações.";
                    _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);

                    _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                    {
                        NotaFiscalID = notafiscal.NotaFiscalID,
                        DataErro = System.DateTime.Now,
                        Erro = erro,
                    });

                    Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erro));
                    Log.Write("");

                    continue;
                }

                if ((notafiscal.Certificado == "Certificado Removido" || notafiscal.Certificado == "Certificado Vencido e Removido" || notafiscal.Certificado == "Senha inválida.") && cert == null)
                {
                    // Erro de certificado não selecionado
                    var erro = "S003 - Rejeição: " + notafiscal.Certificado + ". Reenvie o certificado A1 em configurações e tente novamente.";
                    _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);

                    _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                    {
                        NotaFiscalID = notafiscal.NotaFiscalID,
                        DataErro = System.DateTime.Now,
                        Erro = erro,
                    });

                    Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erro));
                    Log.Write("");

                    continue;
                }

                if (cert == null)
                {
                    // Erro de certificado não encontrado ou não selecionado em NFe -> configurações -> selecionar aba 'Certificados' e informar o certificado da empresa
                    var erro = $"S004 - Rejeição: Certificado não localizado no repositório local. Reenvie o certificado A1 em configurações e tente novamente.";
                    _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);

                    _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                    {
                        NotaFiscalID = notafiscal.NotaFiscalID,
                        DataErro = System.DateTime.Now,
                        Erro = erro,
                    });

                    Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erro));
                    Log.Write("");

                    continue;
                }

                // Same expiry read and store fallback as in Gerar; an unread date leaves
                // yesterday's default and leads to S001.
                try
                {
                    Log.Write("Lendo Certificado...");
                    Log.Write(cert.GetExpirationDateString());

                    certificadoDate = DateTime.Parse(cert.GetExpirationDateString());
                }
                catch (Exception ex)
                {
                    string msg = $"Ocorreu um erro ao Ler o vencimento do Certificado\n\nDetalhe do erro:\n" + ex.Message;

                    Log.Write(string.Format("{0} - Erro durante o serviço de Envio de NFCom 62: {1}", DateTime.Now, msg));
                    Log.Write(string.Format("\t{0}\n\t{1}", ex.Message, ex.StackTrace));
                    Log.Write("");

                    Log.Write("Lendo Certificado de outro formato...");
                    X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    certStore.Open(OpenFlags.OpenExistingOnly);

                    foreach (X509Certificate2 c in certStore.Certificates)
                    {
                        Log.Write(c.Subject);

                        if (c.Subject == notafiscal.Certificado)
                        {
                            certificadoDate = DateTime.Parse(c.GetExpirationDateString());
                            cert = c;

                            Log.Write("achou");
                            break;
                        }
                    }

                    certStore.Close();
                    Log.Write("Passou a Leitura Certificado de outro formato");
                }

                // Empty means the certificate passed and the cancellation request may be built.
                string erroNFe = "";

                // Certificado vencido -->	Erro S001
                if (certificadoDate < DateTime.Now)
                {
                    // The message text matches the sending path; the log below names the
                    // cancellation service instead.
                    erroNFe = string.Format("S001 - Rejeição: Certificado expirado. O certificado '{0}' expirou em {1:dd/MM/yyyy}, providencie a aquisição de outro o mais breve.", cert.Subject, certificadoDate);
                }

                Log.Write("2");

                // Tudo certo prosegue o envio
                if (erroNFe == "")
                {
                    try
                    {
                        // A fresh batch object per invoice, used only to build and send the event,
                        // so no batch folder or response handler is involved.
                        var lote = new SEFAZ.LoteNFCom();
                        lote.Versao = _versao;
                        lote.Certificate = cert;

                        XmlDocument ped;

                        // Builds the cancellation event request from the invoice's environment,
                        // UF, CNPJ, series, number, reason, access key and authorization protocol.
                        ped = lote.GetPedidoCancelamentoEvento((eAmbienteNFCom)notafiscal.TipoAmbiente, notafiscal.EmitenteUF, notafiscal.EmitenteCNPJ, notafiscal.Serie, notafiscal.NumeroNF, notafiscal.Motivo, notafiscal.Chave, notafiscal.NumeroProtocolo);

                        // When no request can be built, the invoice is skipped silently unless
                        // propagarFalhaTecnica asks for an exception.
                        if (ped != null)
                        {
                            // The raw response string is parsed and persisted by
                            // setProtocoloEvento using this invoice's data-access objects.
                            string result = await lote.EnviarPedidoEvento(ped, (eAmbienteNFCom)notafiscal.TipoAmbiente, notafiscal.EmitenteUF);

                            // A false return means a rejection that setProtocoloEvento has already
                            // persisted and logged. True covers confirmed cancellations and
                            // invoices already marked cancelled, and both print the success line.
                            if (!setProtocoloEvento(result, ped, notafiscal, "CANCELAMENTO", _dtNFModelo62_Envio, _dtNFModelo62_Erros))
                            {
                                continue;
                            }
                            else
                            {
                                Log.Write(string.Format("NFCom Número: {0}  Série: {1} Cancelada com sucesso.", notafiscal.NumeroNF, notafiscal.Serie));
                                Log.Write("");
                            }
                        }
                        else if (propagarFalhaTecnica)
                        {
                            throw new InvalidOperationException($"Não foi possível gerar o pedido de cancelamento da NFCom NotaFiscalID {notafiscal.NotaFiscalID}.");
                        }

                        continue;
                    }
                    catch (Exception ex)
                    {
                        // This also catches the InvalidOperationException thrown above, so that
                        // failure is logged before being rethrown.
                        Log.Write(string.Format("{0} - Erro durante o serviço de Cancelamento de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, ex.Message));
                        Log.Write(String.Format("\t{0}", ex));
                        Log.Write("");

                        if (propagarFalhaTecnica)
                        {
                            // throw; keeps the original stack trace for the caller.
                            throw;
                        }

                        continue;
                    }
                }
                else
                {
                    // Expired certificate in the cancellation path: recorded as an error on the
                    // invoice, and no event is sent.
                    _dtNFModelo62.Update_Enviada_ComErro(false, true, notafiscal.NotaFiscalID);
                    _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                    {
                        NotaFiscalID = notafiscal.NotaFiscalID,
                        DataErro = System.DateTime.Now,
                        Erro = erroNFe,
                    });

                    Log.Write(string.Format("{0} - Erro durante o serviço de Cancelamento de NFCom 62: EmpresaID: {1} NotaFiscalID: {2} Numero: {3} Erro: {4}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, notafiscal.NumeroNF, erroNFe));
                    Log.Write("");

                    continue;
                }
            }
        }

        /// <summary>
        /// Builds a one-note batch. The NFCom data is loaded through InfoNFCom.getInfoNFCom and
        /// signed by NFComSerializer. The batch id comes from the clock, and the note XML, an
        /// emails XML and the batch XML are saved under temp\&lt;batch id&gt;. lote_MsgRetorno
        /// later moves that folder to guarda.
        /// </summary>
        private LoteNFCom PreparaEnvio(X509Certificate2 cert, NFComCache notafiscal)
        {
            var nfe = new NFCom
            {
                NotaFiscalID = notafiscal.NotaFiscalID
            };

            var infNFe = new InfoNFCom();
            // Loads the invoice content from the id and the cached invoice; the third argument is
            // passed as false.
            nfe.InfoNfcom = infNFe.getInfoNFCom(notafiscal.NotaFiscalID, _versao, false, notafiscal);

            nfe.Certificate = cert;

            Log.Write("PreparaEnvio Certificate");

            // --- preparar o XML de emails ---
            var emailXmlDoc = new XmlDocument();
            // Root of the emails document; one email child per note that has a recipient address.
            XmlElement emailXmlRoot = emailXmlDoc.CreateElement("emails");

            // cria um log do que foi preparado
            string loteString = "";
            string errString = "";
            int loteCount = 0;

            var lote = new LoteNFCom();
            lote.Versao = _versao;
            lote.Certificate = cert;
            // Format yyMMddHHmmssfff gives a 15-character id from two-digit year down to
            // milliseconds; two batches created in the same millisecond get the same id and
            // folder.
            lote.Id = DateTime.Now.ToString("yyMMddHHmmssfff");
            lote.lNFCom = new List<NFCom>();
            emailXmlDoc.AppendChild(emailXmlRoot);


            // The batch folder must exist before the three saves below write into it.
            if (!System.IO.Directory.Exists(string.Format(@"{0}\{1}", _tempNFCom, lote.Id.ToString())))
            {
                System.IO.Directory.CreateDirectory(string.Format(@"{0}\{1}", _tempNFCom, lote.Id.ToString()));
            }

            // The serializer's Document is the signed note XML saved both as NFe_<chave>.xml and
            // as <batch id>.xml.
            var xmlser = new NFComSerializer(nfe, cert, _versao);

            lote.lNFCom.Add(nfe);
            // Adds <email chave="..."> with a "mail" child only when the recipient has an address;
            // otherwise the emails document stays an empty root.
            if (!string.IsNullOrEmpty(nfe.InfoNfcom.Destinatario.Email))
            {
                var emailXmlChave = emailXmlDoc.CreateElement("email");
                emailXmlRoot.AppendChild(emailXmlChave);
                emailXmlChave.SetAttribute("chave", nfe.InfoNfcom.Identificacao.Chave);
                Utils.insertXmlElement(emailXmlDoc, emailXmlChave, "mail", nfe.InfoNfcom.Destinatario.Email);
            }

            loteString += string.Format("[ N{0} S{1} ]", nfe.InfoNfcom.Identificacao.Numero, nfe.InfoNfcom.Identificacao.Serie);

            // Per-note file named by access key, e.g. NFe_<chave>.xml inside temp\<batch id>.
            Utils.SaveXmlDocument(xmlser.Document, string.Format(@"{0}\{1}\NFe_{2}.xml", _tempNFCom, lote.Id.ToString(), nfe.InfoNfcom.Identificacao.Chave));

            loteCount++;

            // The {1} placeholder appears twice, so the file is temp\<id>\Emails_<id>.xml.
            Utils.SaveXmlDocument(emailXmlDoc, string.Format(@"{0}\{1}\Emails_{1}.xml", _tempNFCom, lote.Id.ToString()));
            Utils.SaveXmlDocument(xmlser.Document, string.Format(@"{0}\{1}\{1}.xml", _tempNFCom, lote.Id.ToString()));

            // After the single note above, loteString always holds "[ N<number> S<series> ]", so
            // this log line is written.
            if (loteString != "")
            {
                Log.Write(string.Format("{0} - CRIADO LOTE: {1}. O lote criado contém as notas: {2}.", DateTime.Now, lote.Id, loteString));
                Log.Write("");
            }

            if (errString != "")
            {
                Log.Write(string.Format("{0} - ERRO NA GERAÇÃO DE NFCom's DO LOTE: {1}. As notas a seguir foram geradas com erro e retiradas do lote de envio: {2}.", DateTime.Now, lote.Id, errString));
                Log.Write("");
            }

            return lote;
        }

        /// <summary>
        /// Handles the send response for a batch. It moves temp\&lt;id&gt; to guarda\&lt;id&gt; and
        /// saves the response, then walks each note. An authorized note gets its processed XML
        /// saved and an envio row inserted. A rejected note is checked for duplicity and may be
        /// recovered through a consultation. A note without a protocol is rejected with the batch's
        /// error text.
        /// </summary>
        private async void lote_MsgRetorno(object sender, NFComEventArgs e)
        {
            // Local copies keep this invoice's folders and data access valid after the await.
            var _dtNFModelo62 = new NFModelo62(_userBO);
            var _dtNFModelo62_Envio = new NFModelo62_Envio(_userBO);
            var _dtNFModelo62_Erros = new NFModelo62_Erros(_userBO);
            var _tempNFCom = this._tempNFCom;
            var _guardaNFCom = this._guardaNFCom;
            var _xmlPathNFCom = this._xmlPathNFCom;

            // The sender is the LoteNFCom whose MsgRetorno event was raised, so lote.Id is the
            // folder name used in PreparaEnvio.
            LoteNFCom lote = (LoteNFCom)sender;

            Log.Write(String.Format("{0} - LOTE PROCESSADO: {1}", DateTime.Now, lote.Id));
            Log.Write("");

            // Directory.Move throws if guarda\<id> already exists; inside this async void handler
            // such an exception does not reach the try around Enviar in Gerar.
            System.IO.Directory.Move(string.Format(@"{0}\{1}", _tempNFCom, lote.Id.ToString()), string.Format(@"{0}\{1}", _guardaNFCom, lote.Id.ToString()));

            // The response document is stored as Protocolo_<id>.xml next to the moved batch files.
            Utils.SaveXmlDocument(e.Document, string.Format(@"{0}\{1}\Protocolo_{1}.xml", _guardaNFCom, lote.Id.ToString()));

            foreach (NFCom nota in lote.lNFCom)
            {
                // The comparison with true treats both false and null Autorizada as not
                // authorized.
                if (nota.InfoNfcom.NFComProtocolo != null && nota.InfoNfcom.NFComProtocolo.Autorizada == true)
                {
                    var doc = new XmlDocument();
                    // The batch XML is reloaded for each authorized note and combined with that
                    // note's InfProt to form the processed document.
                    doc.LoadXml(lote.getXmlDoc());
                    var nfeProc = NFComSerializer.GetNFcomProcessada(doc, nota.InfoNfcom.NFComProtocolo.InfProt);

                    // The processed XML is written to both xmls and guarda under
                    // NFcom_<chave>.xml.
                    Utils.SaveXmlDocument(nfeProc, string.Format(@"{0}\NFcom_{1}.xml", _xmlPathNFCom, nota.InfoNfcom.Identificacao.Chave));
                    Utils.SaveXmlDocument(nfeProc, string.Format(@"{0}\NFcom_{1}.xml", _guardaNFCom, nota.InfoNfcom.Identificacao.Chave));

                    // Envio row for a normal authorization. NumeroLote is left empty, Cancelada
                    // starts as "N", the raw InfProt XML is kept, and a QR code URL is built from
                    // emitter UF, environment and key.
                    _dtNFModelo62_Envio.Insert(new NFModelo62_EnvioDados
                    {
                        NotaFiscalID = nota.NotaFiscalID,
                        Chave = nota.InfoNfcom.NFComProtocolo.Chave,
                        NumeroLote = "",
                        NumeroProtocolo = nota.InfoNfcom.NFComProtocolo.Numero_Protocolo,
                        StatusProtocolo = nota.InfoNfcom.NFComProtocolo.Status_Protocolo,
                        MotivoProtocolo = nota.InfoNfcom.NFComProtocolo.Motivo_Protocolo,
                        DataAprovacao = nota.InfoNfcom.NFComProtocolo.Data_Autorizada,
                        Aprovada = nota.InfoNfcom.NFComProtocolo.Autorizada == true ? "S" : "N",
                        TipoEmissao = (int)nota.InfoNfcom.Identificacao.Tipo,
                        ProcessoEmissao = (int)nota.InfoNfcom.Identificacao.Processo,
                        DataEnvio = DateTime.Now,
                        Versao = _versao,
                        Cancelada = "N",
                        ProtocoloAprovacao = nota.InfoNfcom.NFComProtocolo.InfProt.InnerXml,
                        QRCodeURLNota = Utils.UrlQRCode(nota.InfoNfcom.Emitente.Endereco.Uf, nota.InfoNfcom.Identificacao.Ambiente, nota.InfoNfcom.Identificacao.Chave)
                    });

                    // The (true, false) flags mark the invoice as sent without error.
                    _dtNFModelo62.Update_Enviada_ComErro(true, false, nota.NotaFiscalID);

                    Log.Write(string.Format("{0} - NOTA AUTORIZADA. A nota fiscal NotaFiscalID {1} N{2} S{3} foi autorizada {4}!", DateTime.Now, nota.NotaFiscalID, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, nota.InfoNfcom.Destinatario.Email));
                    Log.Write("");

                }
                else if (nota.InfoNfcom.NFComProtocolo != null)
                {
                    // Error text is "status - motivo", e.g. status 539 with its motivo gives "539
                    // - <motivo>".
                    var erro = "";
                    erro = nota.InfoNfcom.NFComProtocolo.Status_Protocolo + " - " + nota.InfoNfcom.NFComProtocolo.Motivo_Protocolo;

                    string out_retorno = string.Format("[ N{0} S{1} Motivo:{2}]", nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, erro);

                    // Duplicity is recognized either by status 539 or by any of the texts; the
                    // shorter "Duplicidade de NF-e" test also covers the longer phrases.
                    if (erro.Contains("539 - Rejeição: Duplicidade de NF-e com diferença na Chave de Acesso")
                        || erro.Contains("Rejeicao: Duplicidade de NF-e, com diferenca na Chave de Acesso")
                        || erro.Contains("Duplicidade de NF-e")
                        || nota.InfoNfcom.NFComProtocolo.Status_Protocolo == 539)
                    {
                        // RECUPERA A CHAVE DA NOTA MARCADA COMO DUPLICADA
                        string[] arrRetorno = erro.Split(new string[] { "[chNFCom:", "[nProt:" }, StringSplitOptions.RemoveEmptyEntries);
                        // Empty when none of the three parsing strategies below finds a key; the
                        // consultation then runs with an empty key.
                        string chave_retorno = "";

                        // First strategy: a motivo like "... [chNFCom:ABC][nProt:123]" splits into
                        // three parts, so the key becomes "ABC" after removing "]".
                        if (arrRetorno.Length == 3)
                        {
                            chave_retorno = arrRetorno[1].Replace("]", "");
                            string protocolo_retorno = arrRetorno[2].Replace("]", "");
                        }
                        else
                        {
                            // Second strategy, used when the first fails: split on "[ " and, with
                            // three parts, take the middle one without "]" and spaces.
                            arrRetorno = erro.Split(new string[] { "[ ", "[ " }, StringSplitOptions.RemoveEmptyEntries);
                            if (arrRetorno.Length == 3)
                            {
                                chave_retorno = arrRetorno[1].Replace("]", "").Replace(" ", "");
                                string protocolo_retorno = arrRetorno[2].Replace("]", "").Replace(" ", "");
                            }
                            else if (arrRetorno.Length == 1)
                            {
                                // Third strategy, used when no "[ " occurs: split on "[", and with
                                // exactly two parts the second one without "]", spaces and
                                // "chNFCom:" is the key.
                                arrRetorno = erro.Split(new string[] { "[" }, StringSplitOptions.RemoveEmptyEntries);
                                if (arrRetorno.Length == 2)
                                {
                                    chave_retorno = arrRetorno[1].Replace("]", "").Replace(" ", "").Replace("chNFCom:", "");
                                }
                            }
                        }

                        // Consults the note's status using the _AmbienteNFCom and _versao fields
                        // and the note's own certificate; fields changed by a later invoice during
                        // this await are read as they are then.
                        string resultado = await lote.ConsultarNFCom(new XmlDocument(), _AmbienteNFCom, _versao, lote.UF, nota.Certificate);

                        XmlDocument ret = new XmlDocument();
                        // LoadXml throws when the consultation result is not XML, ending the
                        // handler for this and later notes.
                        ret.LoadXml(resultado);
                        XmlNamespaceManager nsmgrp = new XmlNamespaceManager(ret.NameTable);
                        nsmgrp.AddNamespace("nfcom", "http://www.portalfiscal.inf.br/nfcom");

                        SEFAZ.NFComProtocolo insert;

                        // Extracts the protocol for the recovered key from the consultation
                        // response; an empty key is passed through as is.
                        insert = NFComSerializer.GetProtocoloDeConsultaNFCom(chave_retorno, ret);

                        // The candidate folders are searched in this order: the moved batch in
                        // guarda, the batch in temp, then guarda, xmls and temp at the top level.
                        ResultadoRecuperacaoDuplicidadeNFCom avaliacaoDuplicidade =
                            RecuperacaoDuplicidadeNFComHelper.Validar(
                                nota,
                                insert,
                                new[]
                                {
                                    string.Format(@"{0}\{1}", _guardaNFCom, lote.Id.ToString()),
                                    string.Format(@"{0}\{1}", _tempNFCom, lote.Id.ToString()),
                                    _guardaNFCom,
                                    _xmlPathNFCom,
                                    _tempNFCom
                                },
                                null,
                                2);

                        // Approved recovery is treated like an authorization: the consultation and
                        // processed XML are saved, an envio row is written, and the invoice is
                        // marked sent. An error row also keeps the original duplicity message for
                        // the record.
                        if (avaliacaoDuplicidade.Aprovado)
                        {
                            Log.Write(string.Format("{0} - ConsultaNFe Recuperada: {1}", DateTime.Now, insert.Chave));
                            Log.Write("");

                            // Grava o retorno da consulta
                            Utils.SaveXmlDocument(ret, string.Format(@"{0}\{1}\Protocolo_ConsultaNFe_{1}.xml", _guardaNFCom, lote.Id.ToString()));

                            // The processed XML comes from the validation helper rather than from
                            // the batch, and is saved under the consulted key.
                            var nfeProc = avaliacaoDuplicidade.XmlProcessado;

                            Utils.SaveXmlDocument(nfeProc, string.Format(@"{0}\NFcom_{1}.xml", _xmlPathNFCom, insert.Chave));
                            Utils.SaveXmlDocument(nfeProc, string.Format(@"{0}\NFcom_{1}.xml", _guardaNFCom, insert.Chave));

                            _dtNFModelo62_Envio.Insert(new NFModelo62_EnvioDados
                            {
                                NotaFiscalID = nota.NotaFiscalID,
                                Chave = insert.Chave,
                                NumeroProtocolo = insert.Numero_Protocolo,
                                StatusProtocolo = insert.Status_Protocolo,
                                MotivoProtocolo = insert.Motivo_Protocolo,
                                DataAprovacao = insert.Data_Autorizada,
                                Aprovada = insert.Autorizada == true ? "S" : "N",
                                TipoEmissao = (int)nota.InfoNfcom.Identificacao.Tipo,
                                ProcessoEmissao = (int)nota.InfoNfcom.Identificacao.Processo,
                                DataEnvio = DateTime.Now,
                                Versao = _versao,
                            });

                            _dtNFModelo62.Update_Enviada_ComErro(true, false, nota.NotaFiscalID);

                            Email(nota, nfeProc);

                            // The error row is written even on recovery, so the invoice history
                            // shows the duplicity response that led to it.
                            _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                            {
                                NotaFiscalID = nota.NotaFiscalID,
                                DataErro = System.DateTime.Now,
                                Erro = "Nota fiscal marcada com autorizada. " + erro,
                            });

                            Log.Write(string.Format("{0} - NOTA MARCADA COMO AUTORIZADA. A nota fiscal NotaFiscalID {1} N{2} S{3} foi marcada como autorizada pela consulta de duplicidade {4}!", DateTime.Now, nota.NotaFiscalID, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, nota.InfoNfcom.Destinatario.Email));
                            Log.Write("");
                        }
                        else
                        {
                            // The null-conditional reads leave protocol and date blank when the
                            // consultation gave no protocol.
                            erro = $"Duplicidade detectada, mas não autoaceita: {avaliacaoDuplicidade.Motivo}. chave={chave_retorno}, protocolo={insert?.Numero_Protocolo}, dhAut={insert?.Data_Autorizada}";

                            _dtNFModelo62.Update_Enviada_ComErro(false, true, nota.NotaFiscalID);
                            _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                            {
                                NotaFiscalID = nota.NotaFiscalID,
                                DataErro = System.DateTime.Now,
                                Erro = erro
                            });

                            Log.Write(string.Format("{0} - NOTA FISCAL RECUSADA. A nota fiscal NotaFiscalID {1} número {2}, série{3}, foi recusada! Motivo: {4}!", DateTime.Now, nota.NotaFiscalID, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, nota.InfoNfcom.NFComProtocolo.Motivo_Protocolo));
                            Log.Write("");
                        }
                    }
                    else
                    {
                        // Any other rejection marks the invoice with an error and stores "status -
                        // motivo" with the prefix shown.
                        _dtNFModelo62.Update_Enviada_ComErro(false, true, nota.NotaFiscalID);
                        _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                        {
                            NotaFiscalID = nota.NotaFiscalID,
                            DataErro = System.DateTime.Now,
                            Erro = "Nota fiscal marcada com autorizada. " + erro,
                        });

                        Log.Write(string.Format("{0} - NOTA FISCAL RECUSADA. A nota fiscal NotaFiscalID {1} número {2}, série{3}, foi recusada! Motivo: {4}!", DateTime.Now, nota.NotaFiscalID, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, nota.InfoNfcom.NFComProtocolo.Motivo_Protocolo));
                        Log.Write("");
                    }
                }
                else
                {
                    // No protocol came back for this note, so the batch-level Motivo_Erro is
                    // recorded instead.
                    _dtNFModelo62.Update_Enviada_ComErro(false, true, nota.NotaFiscalID);
                    _dtNFModelo62_Erros.Insert(new NFModelo62_ErrosDados
                    {
                        NotaFiscalID = nota.NotaFiscalID,
                        DataErro = System.DateTime.Now,
                        Erro = lote.Motivo_Erro,
                    });

                    Log.Write(string.Format("{0} - NOTA FISCAL RECUSADA. A nota fiscal NotaFiscalID {1} número {2}, série{3}, foi recusada! Motivo: {4}!", DateTime.Now, nota.NotaFiscalID, nota.InfoNfcom.Identificacao.Numero, nota.InfoNfcom.Identificacao.Serie, lote.Motivo_Erro));
                    Log.Write("");
                }
            }
        }

        private void Email(NFCom nota, XmlDocument document)
        {
        }

        private XmlDocument VerificaXML(string chave)
        {
            return new XmlDocument();
        }
        /// <summary>
        /// Parses an event response and persists it. Success means cStat 135, cStat 155 for a
        /// cancellation, or a cancellation whose motivo mentions duplicate event; it persists the
        /// protocol, saves the XML and returns true. A cancellation rejection returns true only
        /// when the invoice was already marked cancelled; otherwise it persists the rejection and
        /// returns false.
        /// </summary>
        private bool setProtocoloEvento(string retorno, XmlDocument pedido, NFComCache notafiscal, string tipo, NFModelo62_Envio dtNFModelo62_Envio, SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_Erros dtNFModelo62_Erros)
        {
            bool chamarEmailCancelamento = false;

            XmlDocument xret = new XmlDocument();
            // LoadXml sits outside the try, so a non-XML response throws to the caller, whose
            // catch logs it.
            xret.LoadXml(retorno);

            int status = 0;
            string xMotivo = "";
            try
            {
                // Reads the first xMotivo and cStat anywhere in the response; a missing element or
                // non-numeric cStat puts the exception message in xMotivo and leaves status 0.
                if (xret.GetElementsByTagName("infEvento") != null)
                {
                    xMotivo = xret.GetElementsByTagName("xMotivo")[0].InnerText;
                    status = int.Parse(xret.GetElementsByTagName("cStat")[0].InnerText);
                }
            }
            catch (Exception ex)
            {
                xMotivo = ex.Message;
            }

            // Case-insensitive, so "DUPLICIDADE DE EVENTO" in xMotivo also counts as a confirmed
            // cancellation.
            bool duplicidadeCancelamento = tipo == "CANCELAMENTO"
                && !string.IsNullOrWhiteSpace(xMotivo)
                && xMotivo.IndexOf("Duplicidade de evento", StringComparison.OrdinalIgnoreCase) >= 0;

            if (status == 135 || (status == 155 && tipo == "CANCELAMENTO") || duplicidadeCancelamento)
            {
                // Key of the cancelled note, used for the saved file name; empty when the response
                // has no chNFCom element.
                string chaveCancelada = xret.GetElementsByTagName("chNFCom").Count > 0
                    ? xret.GetElementsByTagName("chNFCom")[0].InnerText
                    : string.Empty;
                // Defaults used when dhRegEvento or nProt are missing: the current time and an
                // empty protocol.
                DateTime dhRegEvento = DateTime.Now;
                string nProt = "";

                // Obtém a data de hora da recepção no formato:  ex.: 2018-03-16T10:22:14.000-03:00  e o Número do Protocolo
                try
                {
                    // A value with an offset such as -03:00 is converted to local time by
                    // DateTime.Parse.
                    dhRegEvento = DateTime.Parse(xret.GetElementsByTagName("dhRegEvento")[0].InnerText);
                    nProt = xret.GetElementsByTagName("nProt")[0].InnerText;
                }
                catch
                {
                    Log.Write(string.Format("{0} - Falha ao obter protocolo ou data do retorno do evento NFCom 62. EmpresaID: {1} NotaFiscalID: {2} Motivo: {3}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, xMotivo));
                }

                if (tipo == "CANCELAMENTO")
                {
                    // The true argument records a confirmed cancellation; a failed save is only
                    // logged and the method still returns true.
                    var cancelamento = dtNFModelo62_Envio.Cancelar(notafiscal.NotaFiscalID, nProt, status, xMotivo, dhRegEvento, true, retorno);
                    if (!cancelamento.Success)
                    {
                        Log.Write(string.Format("{0} - Falha ao persistir retorno de cancelamento da NFCom 62. EmpresaID: {1} NotaFiscalID: {2} Erro: {3}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, cancelamento.Mensagem));
                    }
                }

                //salva o arquivo no disco
                if (!string.IsNullOrWhiteSpace(chaveCancelada))
                {
                    // Saved as <tipo>_<chave>.xml, e.g. CANCELAMENTO_<chave>.xml, in the xmls
                    // folder set by setPastasNFCom for this invoice.
                    FiscalEventXmlStorage.TrySave(
                        xret,
                        _xmlPathNFCom,
                        tipo + "_" + chaveCancelada + ".xml",
                        notafiscal.NotaFiscalID,
                        tipo,
                        mensagem => Log.Write(mensagem),
                        true);
                }
                else
                {
                    Log.Write($"Falha ao gravar XML de cancelamento: retorno sem chave. NotaFiscalID={notafiscal.NotaFiscalID} Caminho={_xmlPathNFCom}. Sucesso fiscal preservado.");
                }

                // Returned to the caller as the success flag.
                chamarEmailCancelamento = true;
            }
            else if (tipo == "CANCELAMENTO")
            {
                // A rejection for an invoice already marked cancelled is ignored, so a repeated
                // request does not overwrite the earlier confirmation.
                var envioAtual = dtNFModelo62_Envio.SelectByNotaFiscalID(notafiscal.NotaFiscalID);
                if (envioAtual != null && string.Equals(envioAtual.Cancelada, "S", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write(string.Format("{0} - Retorno de cancelamento ignorado para a NFCom 62. EmpresaID: {1} NotaFiscalID: {2} Motivo: {3}. O cancelamento ja estava confirmado anteriormente.", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, xMotivo));
                    Log.Write("");
                    return true;
                }

                // The false argument with an empty protocol records the rejection and its raw
                // response.
                var cancelamento = dtNFModelo62_Envio.Cancelar(notafiscal.NotaFiscalID, "", status, xMotivo, DateTime.Now, false, retorno);
                if (!cancelamento.Success)
                {
                    Log.Write(string.Format("{0} - Falha ao persistir rejeição de cancelamento da NFCom 62. EmpresaID: {1} NotaFiscalID: {2} Erro: {3}", DateTime.Now, notafiscal.EmpresaID, notafiscal.NotaFiscalID, cancelamento.Mensagem));
                }

                Log.Write(String.Format("NFCom Número: {0}  Série: {1} não foi cancelada pelo motivo: {2}.", notafiscal.NumeroNF, notafiscal.Serie, xMotivo));
                Log.Write("");
            }

            // False for a cancellation rejection and for any non-cancellation tipo that was not a
            // success.
            return chamarEmailCancelamento;
        }
    }
}
