/*
 * Builds the DICI export for one company and reference month. The constructor first checks whether
 * a DICI is already recorded for that period. Only when none is does it load the period's notes,
 * wrap each in a RegistroNF (which queries its items), collect their IDs and list item-less notes
 * in SemItens. GerarArquivos renders the supplied rows to CSV, inserts the DICI record and links
 * the collected notes to the new id. GeraDownload must follow it, since it zips the text and file
 * name GerarArquivos stored.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo2122
{
    public class RegistroControle
    {
        public enum eStatus
        {
            Normal,
            Substituto
        }

        private UsuarioBO _usuario;
        private string _nomeArq;
        private int _mesReferencia;
        private int _anoReferencia;
        private int _empresaId;
        private int _cadastroID;
        private int _diciID;
        private eStatus _status;
        private List<RegistroNF> _nfs;

        public List<RegistroNF> NFs
        {
            get { return _nfs; }
            set { _nfs = value; }
        }

        private bool _diciExistente;
        public bool DICIExistente { get => _diciExistente; set => _diciExistente = value; }
        /// <summary>
        /// GerarArquivos fills this and geraPacote reads it. Text is appended rather than replaced,
        /// so each GerarArquivos call adds another full CSV after the previous one.
        /// </summary>
        private StringBuilder _arquivo = new StringBuilder();
        private Banco.NFModelo2122_Importada _dtNota;
        private Banco.NFModelo2122_DICI _dtDICI;
        private List<DICI> _listDici;
        /// <summary>
        /// Holds the loaded notes' IDs separated by commas, such as "15,16,20", and is passed as a
        /// single string to the update in GerarArquivos.
        /// </summary>
        private string _idsNota = "";
        /// <summary>
        /// Gets one line per loaded note whose item query returned null.
        /// </summary>
        public StringBuilder SemItens = new StringBuilder();

        public RegistroControle(int mesReferencia,
            int anoReferencia,
            Empresas empresa,
            int cadastroID,
            List<DICI> listDici,
            UsuarioBO usuario)
        {
            _mesReferencia = mesReferencia;
            _anoReferencia = anoReferencia;
            _empresaId = empresa.EmpresaID;
            _cadastroID = cadastroID;
            _listDici = listDici;
            _nfs = new List<RegistroNF>();
            // This instance only serves the existence count; GerarArquivos replaces it with one
            // created for the user.
            _dtDICI = new Banco.NFModelo2122_DICI(null);
            _diciExistente = true;
            _usuario = usuario;
            // A zero count means the period has no DICI yet. Otherwise no notes are loaded, NFs
            // stays empty and DICIExistente stays true.
            if (_dtDICI.SelectByCountDICI(_empresaId, anoReferencia, mesReferencia) == 0)
            {
                _diciExistente = false;
                _dtNota = new Banco.NFModelo2122_Importada(null);
                List<Dados.NFModelo2122_Importada> lNotas = _dtNota.SelectByNfDICIPeriodoEmissao(mesReferencia, anoReferencia,
                    _empresaId);
                if (lNotas != null)
                {
                    foreach (Dados.NFModelo2122_Importada nota in lNotas)
                    {
                        _nfs.Add(new RegistroNF(nota, usuario));
                        // The first ID goes in without a comma, so IDs 15 then 16 give "15,16".
                        _idsNota += _idsNota == "" ? nota.NotaFiscalID.ToString() : "," + nota.NotaFiscalID.ToString();
                        
                    }
                    // The test is for null, so a note whose query returned an empty list is not
                    // reported.
                    foreach (var nf in _nfs.Where(x => x.Itens == null))
                    {
                        SemItens.AppendLine($"{nf.Mestre.RazaoSocial} - Número nota fiscal '{nf.Mestre.NumeroNF}' - ID '{nf.Mestre.NotaFiscalID}'");
                    }
                }
            }
        }

        public int GerarArquivos()
        {
            var reg = new RegistroArquivo(_mesReferencia, _anoReferencia, _listDici);
            _arquivo.Append(reg.GerarArquivo());
            // "0#" pads to at least two digits, so month 3 gives "03" while a four-digit year is
            // written whole.
            _nomeArq =
                $"DICI{_anoReferencia:0#}{_mesReferencia:0#}.csv";
            var dici = new Dados.NFModelo2122_DICI
            {
                EmpresaID = _empresaId,
                Descricao = $"Arquivo DICI Ref.:{_mesReferencia:0#}/{_anoReferencia:0#}",
                Mes = _mesReferencia,
                Ano = _anoReferencia,
                NomeArquivo = _nomeArq,
                Arquivo = _arquivo.ToString(),
                CadastroID = _cadastroID
            };

            _dtDICI = new Banco.NFModelo2122_DICI(_usuario);
            var inseriu = _dtDICI.Insert(ref dici).Success;
            // The new id is read from the data object's _DICIID rather than from dici.
            _diciID = inseriu ? _dtDICI._DICIID : 0;
            // Notes are linked only when the insert succeeded, all with status Normal; on failure
            // the method returns 0.
            if (inseriu)
            {
                _status = eStatus.Normal;
                _dtNota.Update_NFModelo2122_Importada_DICIId(_idsNota, _diciID, _status);
            }
            return _diciID;
        }

        public string GeraDownload(string path)
        {
            // Unlike in the CSV name, the month here is not padded, so the folder for id 7 and
            // month 3 ends in "3".
            var dir = $@"{path}\{_diciID}_{_anoReferencia}{_mesReferencia}";

            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            geraPacote(dir);

            // Returns only the zip's file name; geraPacote puts the zip beside the folder,
            // directly inside path.
            return $@"{_diciID}_{_anoReferencia}{_mesReferencia}.zip";
        }

        private void geraPacote(string dir)
        {
            salvaArquivo($"{dir}/{_nomeArq}", _arquivo.ToString());
            var arquivoZip = $"{dir}.zip";
            if (File.Exists(arquivoZip)) File.Delete(arquivoZip);

            var fz = new FastZip();
            // Zips the folder recursively with an empty file filter, so every file in it is
            // included.
            fz.CreateZip(arquivoZip, dir, true, "");

            // Deleting the folder leaves only the zip.
            Directory.Delete(dir, true);
        }

        private void salvaArquivo(string nome, string conteudo)
        {
            if (File.Exists(nome)) File.Delete(nome);

            // A StreamWriter opened on a path writes UTF-8 without a byte order mark. The leading
            // U+FEFF from ConvertStringToUtf8Bom is encoded as that mark, so the file gets exactly
            // one.
            var fs = new StreamWriter(nome);
            fs.Write(ConvertStringToUtf8Bom(conteudo));

            fs.Flush();
            fs.Close();
        }
        
        /// <summary>
        /// Prepends the UTF-8 preamble bytes and decodes the result again. GetString keeps the
        /// preamble as a leading U+FEFF character, so the result is the source with that character
        /// in front.
        /// </summary>
        private string ConvertStringToUtf8Bom(string source)
        {
            var bytes = Encoding.UTF8.GetBytes(source);
            var bytesComBom = Encoding.UTF8.GetPreamble().Concat(bytes).ToArray();
            return new UTF8Encoding(true).GetString(bytesComBom);
        }
    }
}
