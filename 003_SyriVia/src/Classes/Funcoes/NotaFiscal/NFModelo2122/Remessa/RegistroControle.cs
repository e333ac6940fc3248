/*
 * Builds a monthly remessa package from imported notes of models 21 and 22. The constructor checks
 * whether a remessa already exists for the company, month, year and status. If none does, it loads
 * the month's notes as RegistroNF objects, lists any note lacking items in SemItens, and, when
 * none lacks items, inserts a files record. GerarArquivos then renders the mestre, cadastro and
 * itens texts and names them. It saves everything as a remessa record and stamps the notes with
 * the new id. GeraDownload must come after it: it writes the texts to disk, zips the folder and
 * deletes the folder.
 */
using SyriVia.Enuns;
using ICSharpCode.SharpZipLib.Zip;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.Json;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo2122.Remessa
{
    public class RegistroControle
    {
        private int _mesReferencia;
        private int _anoReferencia;
        private string _status;
        private int _empresaId;
        private int _cadastroID;
        private int _remessaID;
        private string _nomeArqMestre;
        private string _nomeArqCadastro;
        private string _nomeArqItens;
        private string _nomeArqMestre22;
        private string _nomeArqCadastro22;
        private string _nomeArqItens22;
        private AcessoDados.Cadastros.Empresas _empresa;
        private AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Remessa _dtRemessa;
        private AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Importada _dtNota;
        /// <summary>
        /// One entry per imported note. Filled only by the constructor, and only when no remessa
        /// existed for the period.
        /// </summary>
        private List<RegistroNF> _nfs;
        private bool _remessaExistente;
        /// <summary>
        /// Id of the files record inserted by the constructor; stays 0 when that insert is skipped.
        /// </summary>
        private long _idfiles;
        public List<RegistroNF> NFs
        {
            get { return _nfs; }
            set { _nfs = value; }
        }
        public bool RemessaExistente
        {
            get { return _remessaExistente; }
            set { _remessaExistente = value; }
        }
        public long IDFiles
        {
            get { return _idfiles; }
            set { _idfiles = value; }
        }

        public ErrorComando Comando { get => _comando; set => _comando = value; }
        /// <summary>
        /// Comma-separated NotaFiscalID list, for example "5,7,9", handed to the update that stamps
        /// notes with the remessa id.
        /// </summary>
        private string _idsNota = "";
        /// <summary>
        /// One line per note whose Itens is null. The files record is inserted only when this stays
        /// empty, so callers can read it to report notes that cannot be sent.
        /// </summary>
        public StringBuilder SemItens = new StringBuilder();
        /// <summary>
        /// The plain builders hold the single pre-2017 set or the model 21 set. The builders ending
        /// in 22 hold only model 22 notes. GerarArquivos fills all of them and geraPacote reads
        /// them back, so both calls must use the same instance.
        /// </summary>
        private StringBuilder _arquivoIdentificacao = new StringBuilder();
        private StringBuilder _arquivoItens = new StringBuilder();
        private StringBuilder _arquivoMestre = new StringBuilder();
        private StringBuilder _arquivoCadastro = new StringBuilder();
        private StringBuilder _arquivoItens22 = new StringBuilder();
        private StringBuilder _arquivoMestre22 = new StringBuilder();
        private StringBuilder _arquivoCadastro22 = new StringBuilder();
        private ErrorComando _comando;

        public RegistroControle(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa item, UsuarioBO usuario, AcessoDados.Cadastros.Empresas empresa)
        {
            // Month and year are read through ToString and int.Parse, so whatever types Mes and
            // Ano have, they must render as plain integers.
            _mesReferencia = int.Parse(item.Mes.ToString());
            _anoReferencia = int.Parse(item.Ano.ToString());
            _status = item.Status;
            _empresaId = int.Parse(usuario.EmpresaID.ToString());
            _empresa = empresa;
            _cadastroID = int.Parse(usuario.UserID.ToString());
            _nfs = new List<RegistroNF>();

            var dataInicial = new DateTime(_anoReferencia, _mesReferencia, 01);
            // Last second of the reference month. For month 12, AddMonths moves to January of the
            // next year, and stepping back one second lands on the last second of the 31st.
            var dataFinal = dataInicial.AddMonths(1).AddSeconds(-1);
            _dtRemessa = new AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Remessa(usuario);
                        
            _remessaExistente = true;
            // A count of zero means no remessa exists yet for this company, year, month and
            // status. Anything else leaves _nfs empty and _dtNota null, which GerarArquivos relies
            // on being set.
            if (_dtRemessa.SelectByCountAmf(_empresaId, _anoReferencia, _mesReferencia, _status) == 0)
            {
                _remessaExistente = false;
                //buscar todos notas.
                _dtNota = new AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Importada(usuario);
                var registros = _dtNota.SelectByPeriodoEmissao(dataInicial, dataFinal, _empresaId, "");

                if (registros != null)
                {
                    // The municipality list is deserialized once and the same list is handed to
                    // every RegistroNF.
                    var municipios = JsonSerializer.Deserialize<List<AcessoDados.Cadastros.Municipios>>(Utils.MunicipiosJson);
                    foreach(var key in registros)
                    {
                        _nfs.Add(new RegistroNF(key, empresa, municipios, usuario));
                        // Builds the id list without a leading comma: the first id goes in bare,
                        // later ones are prefixed with ",".
                        _idsNota += _idsNota == "" ? key.NotaFiscalID.ToString() : "," + key.NotaFiscalID.ToString();
                    }

                    foreach(var item2 in _nfs.Where(x=>x.Itens == null))
                    {
                        SemItens.AppendLine($"{item2.Mestre.RazaoSocial} - Número nota fiscal '{item2.Mestre.Numero}' - ID '{item2.Mestre.CodigoFaturaComercial}'");
                    }

                    // The files record is created only when every note has items.
                    if (SemItens.Length == 0)
                    {
                        AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files dtRemessaArq = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Files();
                        dtRemessaArq.EmpresaID = _empresaId;
                        dtRemessaArq.Master = "Remessa " + _status;
                        dtRemessaArq.Detalhe = "Remessa " + _status;
                        dtRemessaArq.CadastroID = int.Parse(usuario.UserID.ToString());

                        AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Files nFModelo2122_Files = new AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Files(usuario);
                        _comando = nFModelo2122_Files.Insert(dtRemessaArq);
                        // The id is read from the data-access object after Insert, so it reflects
                        // that insert.
                        _idfiles = nFModelo2122_Files._ID;
                    }
                }
            }
        }

        public int GerarArquivos()
        {
            // Appends on every call, so calling GerarArquivos twice duplicates the identification
            // text, and likewise the other builders.
            _arquivoIdentificacao.Append(this.geraIdentificacao());
            string nomeArquivoPrefixo = "";
            ErrorComando exec;

            // Before 2017 all notes go into one set of files. From 2017 on, model 21 and model 22
            // get separate sets, and notes of any other model are not written.
            if (_anoReferencia < 2017)
            {
                int i = 1;
                string serie = "";
                foreach (RegistroNF item in _nfs)
                {
                    serie = item.Mestre.Serie;
                    // The item counter is passed by reference and shared across all notes, so
                    // numbering continues from one note to the next instead of restarting.
                    _arquivoItens.Append(item.GetItens(ref i));
                    _arquivoMestre.AppendLine(item.GetMestre());
                    _arquivoCadastro.AppendLine(item.GetCadastro());
                }

                // The series in the name is the one from the last note in the loop. The prefix is
                // UF, series, two-digit year minus 2000, two-digit month, and N for Normal status
                // or S otherwise. For example, a year of 2016 contributes 16.
                nomeArquivoPrefixo = string.Format(@"{0}{1}{2}{3}{4}", _empresa.UF, Utils.contemLetras(serie) ? Utils.GetString(serie, 3) : Utils.GetNumeros(serie, 3), Utils.GetNumeros(_anoReferencia - 2000, 2), Utils.GetNumeros(_mesReferencia, 2), _status == eStatus.Normal.ToString() ? "N" : "S");
                this._nomeArqMestre = string.Format(@"{0}M.001", nomeArquivoPrefixo);
                this._nomeArqCadastro = string.Format(@"{0}D.001", nomeArquivoPrefixo);
                this._nomeArqItens = string.Format(@"{0}I.001", nomeArquivoPrefixo);
            }
            else
            {
                string serie = "";
                string modelo = "";
                if (this._nfs.Where(x => x.Mestre.Modelo == "21").Count() > 0)
                {
                    int i = 1;
                    foreach (RegistroNF item in this._nfs.Where(x => x.Mestre.Modelo == "21"))
                    {
                        serie = item.Mestre.Serie;
                        modelo = item.Mestre.Modelo;
                        _arquivoItens.Append(item.GetItens(ref i));
                        _arquivoMestre.AppendLine(item.GetMestre());
                        _arquivoCadastro.AppendLine(item.GetCadastro());
                    }

                    // Numeric series go through int.Parse before formatting, so leading zeros or
                    // surrounding text in a purely numeric series are normalized first.
                    serie = Utils.contemLetras(serie) ? Utils.GetString(serie, 3) : Utils.GetNumeros(int.Parse(serie), 3);
                    // A zero series is replaced by "00U" in the file name only; the records keep
                    // their own series.
                    if(serie == "0" || serie == "000" || serie == "000")
                    {
                        serie = "00U";
                    }

                    // The post-2017 prefix adds the company CNPJ and the model between UF and
                    // series, and ends with a fixed "01".
                    nomeArquivoPrefixo = string.Format(@"{0}{1}{2}{3}{4}{5}{6}{7}", _empresa.UF, Utils.GetNumeros(_empresa.CNPJ, 14), modelo, serie, Utils.GetNumeros(_anoReferencia - 2000, 2), Utils.GetNumeros(_mesReferencia, 2), _status == eStatus.Normal.ToString() ? "N" : "S", "01");
                    this._nomeArqMestre = string.Format(@"{0}M.001", nomeArquivoPrefixo);
                    this._nomeArqCadastro = string.Format(@"{0}D.001", nomeArquivoPrefixo);
                    this._nomeArqItens = string.Format(@"{0}I.001", nomeArquivoPrefixo);
                }

                if (this._nfs.Where(x => x.Mestre.Modelo == "22").Count() > 0)
                {
                    // The model 22 set restarts its item counter at 1, independent of the model 21
                    // set.
                    int i = 1;
                    foreach (RegistroNF item in this._nfs.Where(x => x.Mestre.Modelo == "22"))
                    {
                        serie = item.Mestre.Serie;
                        modelo = item.Mestre.Modelo;
                        _arquivoItens22.Append(item.GetItens(ref i));
                        _arquivoMestre22.AppendLine(item.GetMestre());
                        _arquivoCadastro22.AppendLine(item.GetCadastro());
                    }

                    serie = Utils.contemLetras(serie) ? Utils.GetString(serie, 3) : Utils.GetNumeros(int.Parse(serie), 3);
                    if (serie == "0" || serie == "000" || serie == "000")
                    {
                        serie = "00U";
                    }

                    nomeArquivoPrefixo = string.Format(@"{0}{1}{2}{3}{4}{5}{6}{7}", _empresa.UF, Utils.GetNumeros(_empresa.CNPJ, 14), modelo, serie, Utils.GetNumeros(_anoReferencia - 2000, 2), Utils.GetNumeros(_mesReferencia, 2), _status == eStatus.Normal.ToString() ? "N" : "S", "01");
                    this._nomeArqMestre22 = string.Format(@"{0}M.001", nomeArquivoPrefixo);
                    this._nomeArqCadastro22 = string.Format(@"{0}D.001", nomeArquivoPrefixo);
                    this._nomeArqItens22 = string.Format(@"{0}I.001", nomeArquivoPrefixo);
                }
            }

            // Both sets go into one remessa record. Name fields for a model with no notes stay
            // null, and their texts are empty strings.
            AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa dt = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa()
            {
                EmpresaID = _empresaId,
                Descricao = string.Format("Arquivos de Remessa Ref.:{0:0#}/{1:0#} - Status: {2}", this._mesReferencia, this._anoReferencia, this._status.ToString()),
                Mes = _mesReferencia,
                Ano = _anoReferencia,
                Status = this._status.ToString(),

                NomeArquivoMestre = this._nomeArqMestre,
                NomeArquivoItens = this._nomeArqItens,
                NomeArquivoCadastro = this._nomeArqCadastro,
                ArquivoMestre = this._arquivoMestre.ToString(),
                ArquivoItens = this._arquivoItens.ToString(),
                ArquivoCadastro = this._arquivoCadastro.ToString(),
                CadastroID = this._cadastroID,

                NomeArquivoMestre22 = this._nomeArqMestre22,
                NomeArquivoItens22 = this._nomeArqItens22,
                NomeArquivoCadastro22 = this._nomeArqCadastro22,
                ArquivoMestre22 = this._arquivoMestre22.ToString(),
                ArquivoItens22 = this._arquivoItens22.ToString(),
                ArquivoCadastro22 = this._arquivoCadastro22.ToString()
            };

            exec = _dtRemessa.Insert(ref dt);
            // A failed insert returns 0 and leaves the notes unstamped.
            _remessaID = exec.Success ? _dtRemessa._RemessaID : 0;

            if (exec.Success)
            {
                // Marks every note in _idsNota with the new remessa id and the status parsed back
                // into eStatus. This needs the constructor's load path to have run.
                _dtNota.Update_NFModelo2122_Importada_RemessaId(_idsNota, _remessaID, Enum.Parse<eStatus>(_status));
            }

            return this._remessaID;
        }

        /// <summary>
        /// INI-style text with sections for identification, address and responsible party; NOME and
        /// CARGO are left blank.
        /// </summary>
        public string geraIdentificacao()
        {
            StringBuilder Arquivo = new StringBuilder();
            Arquivo.AppendLine("[IDENTIFICACAO]");
            Arquivo.AppendLine("RAZAO SOCIAL=" + this._empresa.RazaoSocial);
            Arquivo.AppendLine("IE=" + Utils.FiltraNumeros(this._empresa.IE));
            Arquivo.AppendLine("CNPJ=" + this._empresa.CNPJ);
            Arquivo.AppendLine("[ENDERECO]");
            // Logradouro and Numero are joined with no separator. Complemento is added with a
            // leading space only when it is not an empty string.
            Arquivo.AppendLine("ENDERECO=" + this._empresa.Logradouro + this._empresa.Numero + (this._empresa.Complemento != "" ? " " + this._empresa.Complemento : ""));
            Arquivo.AppendLine("BAIRRO=" + this._empresa.Bairro);
            Arquivo.AppendLine("MUNICIPIO=" + this._empresa.NomeMunicipio);
            Arquivo.AppendLine("CEP=" + this._empresa.CEP);
            Arquivo.AppendLine("UF=" + this._empresa.UF);
            Arquivo.AppendLine("[RESPONSAVEL]");
            Arquivo.AppendLine("NOME=");
            Arquivo.AppendLine("CARGO=");
            // Strips parentheses and spaces from the company phone; other characters such as
            // hyphens stay.
            Arquivo.AppendLine("TELEFONE=" + this._empresa.Telefone.Replace("(", "").Replace(")", "").Replace(" ", ""));
            Arquivo.AppendLine("EMAIL=" + this._empresa.EmailContato);
            return Arquivo.ToString();
        }

        /// <summary>
        /// Depends on GerarArquivos having set _remessaID, the names and the texts. The folder is
        /// named remessa id, underscore, year, unpadded month and status. For example, id 15, month
        /// 3 and status Normal give 15_, the year, then 3Normal. Only the zip's file name is
        /// returned, without path.
        /// </summary>
        public string GeraDownload(string path)
        {
            var diretorio = $"{path}/{_remessaID}_{this._anoReferencia}{this._mesReferencia}{this._status}";
            if(!Directory.Exists(diretorio))
            {
                Directory.CreateDirectory(diretorio);
            }

            // geraPacote deletes this folder after zipping, so only the zip remains under path.
            this.geraPacote(diretorio);
            return $"{this._remessaID}_{this._anoReferencia}{this._mesReferencia}{this._status}.zip";
        }

        #region ARQUIVOS
        private void geraPacote(string dir)
        {
            // The identification file is written for every package, at the folder's top level.
            this.salvaArquivo($"{dir}/{"Identificacao.ini"}", this._arquivoIdentificacao.ToString());

            if (_anoReferencia < 2017)
            {
                this.salvaArquivo($"{dir}/{this._nomeArqMestre}", this._arquivoMestre.ToString());
                this.salvaArquivo($"{dir}/{this._nomeArqCadastro}", this._arquivoCadastro.ToString());
                this.salvaArquivo($"{dir}/{this._nomeArqItens}", this._arquivoItens.ToString());
            }
            else
            {
                // A set is written only when GerarArquivos gave it a cadastro name, which happens
                // only when notes of that model existed.
                if (!string.IsNullOrEmpty(this._nomeArqCadastro))
                {
                    if(!Directory.Exists($"{dir}/Modelo21"))
                    {
                        Directory.CreateDirectory($"{dir}/Modelo21");
                    }

                    this.salvaArquivo($"{dir}/Modelo21/{this._nomeArqMestre}", this._arquivoMestre.ToString());
                    this.salvaArquivo($"{dir}/Modelo21/{this._nomeArqCadastro}", this._arquivoCadastro.ToString());
                    this.salvaArquivo($"{dir}/Modelo21/{this._nomeArqItens}", this._arquivoItens.ToString());
                }

                if (!string.IsNullOrEmpty(this._nomeArqCadastro22))
                {
                    if(!Directory.Exists($"{dir}/Modelo22"))
                    {
                        Directory.CreateDirectory($"{dir}/Modelo22");
                    }

                    this.salvaArquivo($"{dir}/Modelo22/{this._nomeArqMestre22}", this._arquivoMestre22.ToString());
                    this.salvaArquivo($"{dir}/Modelo22/{this._nomeArqCadastro22}", this._arquivoCadastro22.ToString());
                    this.salvaArquivo($"{dir}/Modelo22/{this._nomeArqItens22}", this._arquivoItens22.ToString());
                }
            }

            string nomeArquivoCompactado = $"{dir}.zip";
            // An older zip with the same name is removed first, so the new archive does not build
            // on it.
            if (File.Exists(nomeArquivoCompactado))
            {
                File.Delete(nomeArquivoCompactado);
            }
            //criar o zip
            FastZip zip = new FastZip();
            // Zips the whole folder recursively with an empty file filter, keeping the
            // Modelo21/Modelo22 subfolders inside the archive.
            zip.CreateZip(nomeArquivoCompactado, dir, true, "");

            //apagar os arquivos temporarios.
            Directory.Delete(dir, true);
        }
        /// <summary>
        /// Replaces any existing file and writes the text as ISO-8859-1, the same encoding
        /// V2ToString uses when hashing lines.
        /// </summary>
        private void salvaArquivo(string nome, string conteudo)
        {
            if (File.Exists(nome))
            {
                File.Delete(nome);
            }

            StreamWriter sw = new StreamWriter(nome, false, Encoding.GetEncoding("iso-8859-1"));
            sw.Write(conteudo);
            sw.Flush();
            sw.Close();
        }
        #endregion
    }
}
