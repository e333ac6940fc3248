/*
 * Builds the SPED file for one month of model-62 invoices. The constructor checks whether a SPED
 * already exists for that month. If none does, it loads the month's invoices, wraps each in a
 * RegistroNF (which also loads its items and recipient), and lists invoices that have no items. It
 * also checks the company's registration data, which only triggers a warning. GerarArquivos
 * produces the text, names the file, inserts the SPED row and links the invoices to it.
 * GeraDownload only works after a successful GerarArquivos: it writes the text as ASCII, zips it
 * and stores the relative path. Most data-access calls go through reflection, and any failure
 * there falls back to 0 or an empty result.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo62
{
    /// <summary>
    /// Campos do registro D700
    /// </summary>
    internal sealed class D700Fields
    {
        internal string IndOper { get; set; }
        internal string IndEmit { get; set; }
        internal string CodPart { get; set; }
        internal string CodMod { get; set; }
        internal string CodSit { get; set; }
        internal string Serie { get; set; }
        internal string NumDoc { get; set; }
        internal string ChaveDocumento { get; set; }
        internal string DataDocumento { get; set; }
        internal string DataEntradaSaida { get; set; }
        internal string ValorDocumento { get; set; }
        internal string ValorDesconto { get; set; }
        internal string ValorServico { get; set; }
        internal string ValorServicoNaoTributado { get; set; }
        internal string ValorTerceiros { get; set; }
        internal string ValorDespesasAcessorias { get; set; }
        internal string BaseCalculoIcms { get; set; }
        internal string ValorIcms { get; set; }
        internal string CodInf { get; set; }
        internal string ValorPis { get; set; }
        internal string ValorCofins { get; set; }
        internal string FinalidadeDocumento { get; set; }
        internal string TipoFaturamento { get; set; }
        internal string CodModeloDocumentoReferenciado { get; set; }
        internal string ChaveDocumentoReferenciado { get; set; }
        internal string HashDocumentoReferenciado { get; set; }
        internal string SerieDocumentoReferenciado { get; set; }
        internal string NumeroDocumentoReferenciado { get; set; }
        internal string MesDocumentoReferenciado { get; set; }
        internal string CodigoMunicipioDestino { get; set; }
        internal string Deducao { get; set; }
    }

    /// <summary>
    /// Classe centralizadora de geração de arquivos para o SPED
    /// </summary>
    public sealed class RegistroControle
    {

        #region Propriedades

        /// <summary>
        /// Set only by GerarArquivos and then read by InsertSPED and geraPacote.
        /// </summary>
        private string _nomeArq;
        private readonly int _mesReferencia;
        private readonly int _anoReferencia;
        private readonly eStatus _status;
        /// <summary>
        /// Holds the normalized profile ("A1" becomes "A"); it is used for the existence lookup and
        /// saved in the SPED row.
        /// </summary>
        private readonly string _perfilFiscal;
        private readonly string _perfilFiscalNome;
        private readonly string _perfilFiscalInformado;
        private readonly int _atividade;
        private readonly int? _contadorID;
        private readonly string _NomeArquivoMestre;
        private readonly string _ChaveArquivoMestre;
        private readonly int _empresaId;
        private readonly int _cadastroID;

        private int _spedID;
        /// <summary>
        /// Stays null until InsertSPED succeeds, and GeraDownload returns null while it is null.
        /// </summary>
        private Guid? _spedGuid;
        private readonly List<RegistroNF> _nfs;
        /// <summary>
        /// When this is true, no invoices are loaded and _dtNota stays null; _idsNota is then
        /// empty, so TryUpdateNotasSpedId returns before it would use _dtNota.
        /// </summary>
        private readonly bool _spedExistente;
        private readonly object _config;
        private readonly Empresas _empresa;
        private readonly Pessoas _contador;
        private readonly SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62 _dtNota;
        private readonly SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_SPED _dtSPED;
        private readonly UsuarioBO _usuario;
        private readonly StringBuilder _arquivo = new StringBuilder();
        /// <summary>
        /// Holds the loaded invoice IDs separated by commas; invoices 5 and 8 give "5,8".
        /// </summary>
        private string _idsNota = "";

        public string CaminhoArquivo { get; private set; }

        public List<RegistroNF> NFs
        {
            get { return _nfs; }
        }
        public bool SPEDExistente //Informa se o SPED já foi gerado
        {
            get { return _spedExistente; }
        }
        /// <summary>
        /// Gets one line for each loaded invoice whose item list came back null.
        /// </summary>
        public readonly StringBuilder SemItens = new StringBuilder();
        public bool DadosCadastraisIncompletos { get; }
        public string AvisoDadosCadastraisMensagem { get; }
        /// <summary>
        /// Cleared at the start of each InsertSPED; after a failed insert it holds the data layer's
        /// message or the exception text.
        /// </summary>
        public string ErroInsercaoMensagem { get; private set; }

        #endregion

        #region Construtor

        public RegistroControle(UsuarioBO usuario, int mesReferencia, int anoReferencia, eStatus status, string perfilFiscal, int atividade, int? contadorID, Empresas empresa, int cadastroID, object config, string NomeArquivoMestre, string ChaveArquivoMestre)
        {
            _usuario = usuario;
            _mesReferencia = mesReferencia;
            _anoReferencia = anoReferencia;
            _status = status;
            _perfilFiscal = NormalizePerfil(perfilFiscal);
            // The file itself gets the profile as given, because its A1 branches test for "A1".
            _perfilFiscalInformado = perfilFiscal;
            _atividade = atividade;
            _empresaId = empresa.EmpresaID;
            _cadastroID = cadastroID;
            _contadorID = contadorID;
            _empresa = empresa;
            _config = config;
            _NomeArquivoMestre = NomeArquivoMestre;
            _ChaveArquivoMestre = ChaveArquivoMestre;

            // "A1" é apenas descrição/legado. O valor persistido/arquivo deve ser "A", etc.
            _perfilFiscalNome = _perfilFiscal;

            // Without a contador ID, _contador stays null and is passed to RegistroArquivo as
            // null.
            if (contadorID != null)
            {
                var dtPessoa = new SyriVia.Classes.AcessoBanco.Cadastros.Pessoas(usuario);
                _contador = dtPessoa.SelectByID((int)contadorID);
            }

            // The list is created even when a SPED already exists, so NFs is never null.
            _nfs = new List<RegistroNF>();

            // The validation result only drives a warning shown in the interface; generation goes
            // ahead either way.
            var (dadosIncompletos, avisoCadastro) = ValidarDadosEmpresa();
            DadosCadastraisIncompletos = dadosIncompletos;
            AvisoDadosCadastraisMensagem = avisoCadastro;


            #region Configurar registros

            // A month outside 1 to 12 makes this constructor throw ArgumentOutOfRangeException.
            DateTime dtInicio = new DateTime(anoReferencia, mesReferencia, 1); //Definição do mês e ano de inicio da consulta
            // The range ends one second before the next month starts, so every timestamp in the
            // month's last day is included.
            DateTime dtFim = dtInicio.AddMonths(1).AddSeconds(-1); //Definição do mês e ano fim da consulta
            _dtSPED = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_SPED(usuario);


            _spedExistente = true;
            // SelectByCountAmf returns 0 on any reflection failure as well, so a failed lookup is
            // treated as "no SPED yet" and the invoices are loaded.
            if (SelectByCountAmf(_empresaId, anoReferencia, mesReferencia, status.ToString(), _perfilFiscal, _atividade) == 0) //Verifica se já existe SPED gerado para o mês seleciona
            {
                _spedExistente = false;
                _dtNota = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62(usuario);
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62> lstNFs = SelectByPeriodoEmissao(dtInicio, dtFim, _empresaId); //Busca NFs do período selecionado
                if (lstNFs != null) //Caso tenha NFs no período
                {
                    foreach (SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 nota in lstNFs)
                    {
                        _nfs.Add(new RegistroNF(usuario, nota));
                        _idsNota += String.IsNullOrEmpty(_idsNota) ? nota.NotaFiscalID.ToString() : "," + nota.NotaFiscalID;
                    }

                    // The items check runs only after every invoice has been wrapped. Destinatario
                    // may be null here, but Mestre is read directly.
                    foreach (var n in _nfs)
                    {
                        if (n.Itens == null)
                        {
                            SemItens.AppendLine($"{n.Destinatario?.Razao} - Número nota fiscal '{n.Mestre.NumeroNF}' - ID '{n.Mestre.NotaFiscalID}'");
                        }
                    }
                }
            }

            #endregion

        }
        #endregion

        #region Dados cadastrais da empresa (validação para aviso na tela)

        /// <summary>
        /// Valida campos mínimos que, quando ausentes, tendem a gerar arquivo inválido.
        /// Não bloqueia geração (mantém comportamento igual, apenas alerta na interface).
        /// </summary>
        private (bool incompleto, string mensagem) ValidarDadosEmpresa()
        {
            try
            {
                var missing = new List<string>();

                // Razão Social is read directly; the other fields are found by trying several
                // candidate property names through reflection.
                var razao = (_empresa?.RazaoSocial ?? "").Trim();
                if (string.IsNullOrWhiteSpace(razao)) missing.Add("Razão Social");

                // Punctuation such as dots, slash and hyphen is stripped before the digits are
                // counted, so a formatted CNPJ passes if it has 14 digits.
                var cnpj = FiltraNumeros(GetEmpresaString("Cnpj", "CNPJ", "CNPJCPF", "CpfCnpj", "CPFCNPJ", "Documento"));
                if (cnpj.Length != 14) missing.Add("CNPJ (14 dígitos)");

                var uf = (GetEmpresaString("Uf", "UF", "EstadoUF") ?? "").Trim().ToUpperInvariant();
                if (uf.Length != 2) missing.Add("UF (2 letras)");

                var ibge = FiltraNumeros(GetEmpresaString("MunicipioCodIBGE", "MunicipioIBGE", "CodigoMunicipioIBGE", "MunicipioCodigoIBGE", "CodigoMunicipio"));
                if (ibge.Length != 7) missing.Add("Código do Município IBGE (7 dígitos)");

                if (missing.Count == 0)
                    return (false, null);

                // The text is HTML meant for the page, with each missing field on its own "- "
                // line.
                var aviso =
                    "<div class='alert alert-warning' style='text-align:left;margin:0;'>" +
                    "<b>Atenção:</b> dados cadastrais mínimos da empresa estão incompletos. O SPED será gerado mesmo assim (comportamento igual ao legado), mas o arquivo pode ficar inválido." +
                    "<br/><br/>- " + string.Join("<br/>- ", missing) +
                    "</div>";

                return (true, aviso);
            }
            catch
            {
                // Nunca travar geração por causa da validação (mantém compat).
                return (false, null);
            }
        }

        /// <summary>
        /// Tries the names in order, matching case-insensitively. The first property that exists
        /// and has a non-null value wins; otherwise the result is "", never null.
        /// </summary>
        private string GetEmpresaString(params string[] propertyNames)
        {
            if (_empresa == null || propertyNames == null || propertyNames.Length == 0)
                return "";

            var t = _empresa.GetType();
            foreach (var name in propertyNames)
            {
                try
                {
                    // With IgnoreCase, two properties that differ only in case make GetProperty
                    // throw AmbiguousMatchException; the catch below then moves on to the next
                    // name.
                    var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (p == null) continue;
                    var val = p.GetValue(_empresa);
                    if (val == null) continue;
                    return val.ToString();
                }
                catch
                {
                    // ignora e tenta a próxima
                }
            }

            return "";
        }

        private static string FiltraNumeros(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            var sb = new StringBuilder(input.Length);
            foreach (var ch in input)
                if (char.IsDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }
        #endregion

        #region M?todos

        /// <summary>
        /// Executa a rotina de geração de arquivos
        /// </summary>
        /// <returns></returns>
        public int GerarArquivos()
        {
            // The profile is passed exactly as it was given, and status and activity are passed as
            // text. Mes and Ano are set on oArq before GerarArquivo runs.
            RegistroArquivo oArq = new RegistroArquivo(_usuario, _nfs, _empresa, _contador, _status.ToString(), _perfilFiscalInformado, _atividade.ToString(), _NomeArquivoMestre, _ChaveArquivoMestre);
            oArq.Mes = _mesReferencia;
            oArq.Ano = _anoReferencia;

            _arquivo.Append(oArq.GerarArquivo());

            string extensao = GetExtensaoSPED();
            // "0#" pads to two digits, so month 3 becomes "03". The status prints as its enum
            // name, and the extension is lowercased and appended with no added separator. It is
            // empty when the config does not provide one.
            _nomeArq = string.Format("SPED{0:0#}{1:0#}{2}{3}{4}{5}", new object[] { _anoReferencia, _mesReferencia, _status, _perfilFiscalNome, _atividade, extensao?.ToLower() });
            if (InsertSPED())
            {
                // The new ID is read back from _dtSPED by reflection. If no matching member exists
                // it is 0, and then the invoices are not linked and 0 is returned even though the
                // row was inserted.
                _spedID = GetSpedIdInserido();
                TryUpdateNotasSpedId(_idsNota, _spedID);
            }
            else
            {
                _spedID = 0;
            }

            return _spedID;
        }

        /// <summary>
        /// Gera o arquivo de controle de exportação do SPED
        /// </summary>
        /// <param name="path">Caminho de armazenamento do arquivo</param>
        /// <returns></returns>
        public string GeraDownload(string path)
        {
            if (_spedGuid == null)
                return null;

            // The working folder is named after the final file name minus its extension, inside
            // path.
            var nomeArquivoFinal = ArquivoFiscalPathHelper.BuildFileName("SPED", _anoReferencia, _mesReferencia, _spedGuid.Value);
            string pasta = System.IO.Path.Combine(path, System.IO.Path.GetFileNameWithoutExtension(nomeArquivoFinal));
            if (!System.IO.Directory.Exists(pasta))
                System.IO.Directory.CreateDirectory(pasta);

            // geraPacote leaves only "<folder>.zip" on disk, since the folder is deleted after
            // zipping.
            geraPacote(pasta);

            string relativePath = ArquivoFiscalPathHelper.BuildRelativePath("SPEDGerados", nomeArquivoFinal);
            CaminhoArquivo = relativePath;
            // If this update fails, the method returns null even though the zip has already been
            // written.
            var resultado = _dtSPED.UpdateCaminhoArquivo((Guid)_spedGuid, CaminhoArquivo);
            if (!resultado.Success)
            {
                return null;
            }

            return CaminhoArquivo;
        }

        private void geraPacote(string dir)
        {
            salvaArquivo(System.IO.Path.Combine(dir, _nomeArq), _arquivo.ToString());

            string zip = string.Format("{0}.zip", dir);

            // ZipFile.CreateFromDirectory throws IOException if the destination already exists, so
            // any earlier zip is removed first.
            if (System.IO.File.Exists(zip))
                System.IO.File.Delete(zip);

            // With includeBaseDirectory false, the text file sits at the root of the zip.
            ZipFile.CreateFromDirectory(dir, zip, CompressionLevel.Optimal, false);
            System.IO.Directory.Delete(dir, true);
        }

        private static void salvaArquivo(string nome, string conteudo)
        {
            if (System.IO.File.Exists(nome))
                System.IO.File.Delete(nome);

            // ASCIIEncoding writes any non-ASCII character as "?", so accented letters such as "ç"
            // come out as "?".
            ASCIIEncoding encod = new ASCIIEncoding();
            using (System.IO.TextWriter tw = new System.IO.StreamWriter(nome, false, encod))
            {
                tw.Write(conteudo);
                tw.Flush();
            }
        }

        private int SelectByCountAmf(int empresaId, int ano, int mes, string status, string perfil, int tipo)
        {
            try
            {
                // A missing method, more than one overload, or any exception during the call all
                // yield 0.
                var methodInfo = _dtSPED.GetType().GetMethod("SelectByCountAmf", BindingFlags.Public | BindingFlags.Instance);
                if (methodInfo == null) return 0;
                var result = methodInfo.Invoke(_dtSPED, new object[] { empresaId, ano, mes, status, perfil, tipo });
                return Convert.ToInt32(result);
            }
            catch
            {
                return 0;
            }
        }

        private List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62> SelectByPeriodoEmissao(DateTime inicio, DateTime fim, int empresaId)
        {
            try
            {
                // The argument list is chosen by parameter count. Any other count, a missing
                // method or an exception gives an empty list. If the return type differs, "as"
                // gives null, and the constructor checks for that.
                var methodInfo = _dtNota.GetType().GetMethod("SelectByPeriodoEmissao", BindingFlags.Public | BindingFlags.Instance);
                if (methodInfo == null) return new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62>();
                var pars = methodInfo.GetParameters();
                if (pars.Length == 3)
                {
                    return methodInfo.Invoke(_dtNota, new object[] { inicio, fim, empresaId }) as List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62>;
                }
                if (pars.Length == 2)
                {
                    return methodInfo.Invoke(_dtNota, new object[] { inicio, fim }) as List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62>;
                }
                return new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62>();
            }
            catch
            {
                return new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62>();
            }
        }

        private bool InsertSPED()
        {
            ErroInsercaoMensagem = null;
            try
            {
                // Perfil stores the normalized profile. The description puts a space before "(",
                // so "X(Y)" becomes "X (Y)".
                var oSPED = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED
                {
                    EmpresaID = _empresaId,
                    Descricao = string.Format("Arquivo SPED Ref.:{0:0#}/{1:0#} - Status: {2} - Perfil: {3} - Tipo: {4}", _mesReferencia, _anoReferencia, _status, _perfilFiscalNome.Replace("(", " ("), _atividade),
                    Mes = _mesReferencia,
                    Ano = _anoReferencia,
                    Status = _status.ToString(),
                    Perfil = _perfilFiscal,
                    Tipo = _atividade,
                    NomeArquivo = _nomeArq,
                    Arquivo = _arquivo.ToString(),
                    ContadorID = _contadorID,
                    CadastroID = _cadastroID
                };

                // oSPED is passed by ref so the data layer can fill in its GUID, which is read
                // right below.
                var result = _dtSPED.Insert(ref oSPED);
                if (result != null && result.Success)
                {
                    _spedGuid = oSPED.GUID;  // Captura o GUID retornado
                    return true;
                }
                ErroInsercaoMensagem = result?.Mensagem;
                return false;
            }
            catch (Exception ex)
            {
                // Only one level of InnerException is examined.
                ErroInsercaoMensagem = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Obtém o ID do SPED inserido
        /// </summary>
        /// <returns></returns>
        private int GetSpedIdInserido()
        {
            try
            {
                // Four lookups are tried in order (public property, alternate property, public
                // field, private field); the first one found supplies the ID, and 0 is returned
                // otherwise.
                var prop = _dtSPED.GetType().GetProperty("SPEDID", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null) return Convert.ToInt32(prop.GetValue(_dtSPED));
                var propAlt = _dtSPED.GetType().GetProperty("_SPEDID", BindingFlags.Public | BindingFlags.Instance);
                if (propAlt != null) return Convert.ToInt32(propAlt.GetValue(_dtSPED));
                var field = _dtSPED.GetType().GetField("SPEDID", BindingFlags.Public | BindingFlags.Instance);
                if (field != null) return Convert.ToInt32(field.GetValue(_dtSPED));
                var fieldAlt = _dtSPED.GetType().GetField("_spedID", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fieldAlt != null) return Convert.ToInt32(fieldAlt.GetValue(_dtSPED));
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Atualiza as notas fiscais com o ID do SPED gerado
        /// </summary>
        /// <param name="idsNota">IDs das notas fiscais separados por vírgula</param>
        /// <param name="spedId">ID do SPED gerado</param>
        private void TryUpdateNotasSpedId(string idsNota, int spedId)
        {
            // Nothing happens without invoice IDs or a positive SPED ID. Any failure inside,
            // including an argument type the target rejects, is swallowed by the empty catch.
            if (string.IsNullOrWhiteSpace(idsNota) || spedId <= 0) return;
            try
            {
                var methodInfo = _dtNota.GetType().GetMethod("Update_NFModelo62_SPEDID", BindingFlags.Public | BindingFlags.Instance);
                if (methodInfo == null) return;
                var pars = methodInfo.GetParameters();
                if (pars.Length == 2)
                {
                    methodInfo.Invoke(_dtNota, new object[] { idsNota, spedId });
                }
                else if (pars.Length == 3)
                {
                    // The three-parameter variant receives eStatus.Normal as its third argument.
                    methodInfo.Invoke(_dtNota, new object[] { idsNota, spedId, eStatus.Normal });
                }
            }
            catch { }
        }

        private string GetExtensaoSPED()
        {
            if (_config == null) return "";
            try
            {
                // The properties are checked in the order NF21, NF62, then the generic name. The
                // first one that exists wins, even if its value is null, and a null value gives
                // "".
                var prop = _config.GetType().GetProperty("ExtensaoSPEDNF21", BindingFlags.Public | BindingFlags.Instance)
                           ?? _config.GetType().GetProperty("ExtensaoSPEDNF62", BindingFlags.Public | BindingFlags.Instance)
                           ?? _config.GetType().GetProperty("ExtensaoSPED", BindingFlags.Public | BindingFlags.Instance);
                return prop?.GetValue(_config)?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string NormalizePerfil(string perfil)
        {
            // Aceita legado "A1/B1/C1" mas persiste apenas "A/B/C"
            if (string.IsNullOrWhiteSpace(perfil)) return perfil;
            // The match is exact and case-sensitive, so "a1" passes through unchanged.
            if (perfil == "A1") return "A";
            if (perfil == "B1") return "B";
            if (perfil == "C1") return "C";
            return perfil;
        }

        /// <summary>
        /// Mapeia status textual para o enum local (evita enums duplicados entre namespaces).
        /// </summary>
        public static eStatus ParseStatus(string status)
        {
            // Matching ignores case. "Retificadora" maps to Substituto, and any other text,
            // including null, maps to Normal.
            if (string.Equals(status, "Normal", StringComparison.OrdinalIgnoreCase))
                return eStatus.Normal;
            if (string.Equals(status, "Substituto", StringComparison.OrdinalIgnoreCase))
                return eStatus.Substituto;
            if (string.Equals(status, "Retificadora", StringComparison.OrdinalIgnoreCase))
                return eStatus.Substituto;
            return eStatus.Normal;
        }
        #endregion
        #region Enumeradores

        /// <summary>
        /// ToString on these values gives "Normal" or "Substituto", and that text goes into the
        /// file name, the existence lookup and the saved Status.
        /// </summary>
        public enum eStatus : int
        {
            Normal = 0,
            Substituto = 1
        }

        #endregion
    }

    /// <summary>
    /// Classe para armazenamento dos dados de modelo de nota fiscal e seus itens
    /// </summary>
    public sealed class RegistroNF
    {
        private readonly SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 _mestre;
        private readonly List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens> _itens;
        private readonly SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario _destinatario;

        internal SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 Mestre
        {
            get { return _mestre; }
        }
        internal List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens> Itens
        {
            get { return _itens; }
        }
        internal SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario Destinatario
        {
            get { return _destinatario; }
        }

        /// <summary>
        /// Each invoice costs two queries, one for its items and one for its recipient, plus
        /// service lookups for items that lack a description.
        /// </summary>
        public RegistroNF(UsuarioBO usuario, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 nota)
        {
            var dtItens = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_Itens(usuario);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens> itens = dtItens.SelectByNotaFiscalID(nota.NotaFiscalID);

            var dtDestinatario = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_Destinatario(usuario);
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario destinatario = dtDestinatario.SelectByNotaFiscalID(nota.NotaFiscalID);

            // Itens de serviço sem Descrição: resolve a Descrição pelo cadastro de Serviços.
            if (itens != null && itens.Count > 0)
            {
                var dtServicosModelo62 = new SyriVia.Classes.AcessoBanco.Cadastros.ServicosModelo62(usuario);
                // The cache lasts for one invoice only: each distinct ServicoID is queried once
                // per invoice. A missing service is cached as "" so it is not queried again.
                var cacheDescricaoPorServicoID = new System.Collections.Generic.Dictionary<int, string>();

                foreach (var it in itens)
                {
                    if (it == null)
                        continue;

                    if (!string.IsNullOrWhiteSpace(it.Descricao))
                        continue;

                    var servicoId = it.ServicoID;
                    // Items with no valid service ID keep their blank description.
                    if (servicoId <= 0)
                        continue;

                    if (!cacheDescricaoPorServicoID.TryGetValue(servicoId, out var desc))
                    {
                        var row = dtServicosModelo62.SelectByID(servicoId);
                        desc = row?.Descricao ?? string.Empty;
                        cacheDescricaoPorServicoID[servicoId] = desc;
                    }

                    // This changes the loaded item objects in place, before they are stored in
                    // _itens.
                    it.Descricao = desc ?? string.Empty;
                }
            }

            _mestre = nota;
            // Itens is whatever SelectByNotaFiscalID returned, possibly null, and RegistroControle
            // reports null item lists in SemItens.
            _itens = itens;
            _destinatario = destinatario;
        }

    }
}
