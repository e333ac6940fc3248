/*
 * Builds a SPED text file for one company and one reference month from the company's imported
 * invoices. It saves the file as a new database record, stamps those invoices with the record's
 * id, and packs the file into a zip for download. The constructor loads invoices only when no SPED
 * record exists yet for the same company, year, month, status, profile and activity. SPEDExistente
 * and RemessaExistente report to the caller what it found. GerarArquivos must run before
 * GeraDownload, because the download reads the text, file name and record id that GerarArquivos
 * fills in.
 */
using AcessoBanco = SyriVia.Classes.AcessoBanco;
using AcessoDados = SyriVia.Classes.AcessoDados;
using ICSharpCode.SharpZipLib.Zip;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo2122
{
    public class RegistroControle
    {
        private string _nomeArq;
        private int _mesReferencia;
        private int _anoReferencia;
        private eStatus _status;
        private string _perfilFiscal;
        private string _perfilFiscalNome;
        private int _atividade;
        private long? _contadorID;
        private string _NomeArquivoMestre;
        private string _ChaveArquivoMestre;
        private int _empresaId, _cadastroID, _spedID;
        private string _empresaUF;

        private List<RegistroNF> _nfs;
        private bool _spedExistente, _remessaExistente;

        public List<RegistroNF> NFs
        {
            get { return _nfs; }
            set { _nfs = value; }
        }

        public bool SPEDExistente
        {
            get { return _spedExistente; }
            set { _spedExistente = value; }
        }

        public bool RemessaExistente
        {
            get { return _remessaExistente; }
            set { _remessaExistente = value; }
        }




        private StringBuilder _arquivo = new StringBuilder();
        private SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 _confg;
        private AcessoDados.Cadastros.Empresas _empresa;
        private AcessoDados.Cadastros.Pessoas _contador;
        private NFModelo2122_Importada _dtNota;
        private NFModelo2122_SPED _dtSPED;
        private NFModelo2122_Remessa _dtRemessa;
        /// <summary>
        /// Comma-separated ids of the loaded invoices, for example "12" and then "12,15", with no
        /// leading or trailing comma. GerarArquivos passes it whole to the update that links the
        /// invoices to the new SPED record.
        /// </summary>
        private string _idsNota = "";

        public enum eStatus
        {
            Normal,
            Substituto
        }

        /// <summary>
        /// One line per invoice whose item list came back null, as company, invoice number and id.
        /// It is filled only when invoices were loaded.
        /// </summary>
        public StringBuilder SemItens = new StringBuilder();


        public RegistroControle(int mesReferencia, int anoReferencia, eStatus status, string perfilFiscal, int atividade, long? contadorID, AcessoDados.Cadastros.Empresas empresa, UsuarioBO _usuario
            , SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 confg, string NomeArquivoMestre, string ChaveArquivoMestre)
        {
            _mesReferencia = mesReferencia;
            _anoReferencia = anoReferencia;
            _status = status;
            _perfilFiscal = perfilFiscal;
            _atividade = atividade;
            _empresaId = empresa.EmpresaID;
            _empresaUF = empresa.UF;
            // Requires a user with a UserID, because Value on a null id throws here.
            _cadastroID = _usuario.UserID.Value;
            _contadorID = contadorID;
            _empresa = empresa;
            _confg = confg;
            _NomeArquivoMestre = NomeArquivoMestre;
            _ChaveArquivoMestre = ChaveArquivoMestre;

            //Verifica nome do perfil fiscal
            _perfilFiscalNome = perfilFiscal;
            // Only C1, B1 and A1 get a long name, and any other profile keeps its code. The long
            // name, parentheses and spaces included, ends up in the file name, the folder and zip
            // names, and the description.
            if (_perfilFiscalNome == "C1")
            {
                _perfilFiscalNome = "C(Com Bloco D510)";
            }
            else if (_perfilFiscalNome == "B1")
            {
                _perfilFiscalNome = "B(Com Bloco D695 e D696)";
            }
            else if (_perfilFiscalNome == "A1")
            {
                _perfilFiscalNome = "A(Com Bloco D695 e D696)";
            }


            //Carrega contador
            if (contadorID.HasValue)
            {
                AcessoBanco.Cadastros.Pessoas contBD = new AcessoBanco.Cadastros.Pessoas((UsuarioBO)null);
                _contador = contBD.SelectByID((int)contadorID);
            }


            _nfs = new List<RegistroNF>();
            DateTime dtInicioPeriodo = new DateTime(anoReferencia, mesReferencia, 1);
            // One month ahead minus one second, so the period runs from midnight of day 1 through
            // 23:59:59 of the month's last day.
            DateTime dtFimPeriodo = dtInicioPeriodo.AddMonths(1).AddSeconds(-1);

            //Carrega o SPED
            _dtSPED = new NFModelo2122_SPED(_usuario);
            _spedExistente = true;
            // A nonzero count means a SPED for this combination already exists. In that case no
            // invoices are loaded, NFs stays empty and the remittance check is skipped.
            if (_dtSPED.SelectByCountAmf(_empresaId, anoReferencia, mesReferencia, status.ToString(), _perfilFiscal, _atividade) == 0)
            {
                _spedExistente = false;

                //Carrega a Remessa
                _dtRemessa = new NFModelo2122_Remessa(_usuario);
                _remessaExistente = true;
                // Remittance existence is matched on company, year, month and status only, without
                // profile or activity.
                if (_dtRemessa.SelectByCountAmf(_empresaId, anoReferencia, mesReferencia, status.ToString()) == 0)
                {
                    _remessaExistente = false;
                }

                //Carrega as Notas
                _dtNota = new NFModelo2122_Importada(null);
                List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada> notas = _dtNota.SelectByPeriodoEmissao(dtInicioPeriodo, dtFimPeriodo, _empresaId, "");
                if (notas != null)
                {
                    foreach (AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada nota in notas)
                    {
                        _nfs.Add(new RegistroNF(nota,_usuario));

                        _idsNota += _idsNota == "" ? nota.NotaFiscalID.ToString() : "," + nota.NotaFiscalID.ToString();
                    }


                    // Runs after every invoice is wrapped, because each RegistroNF loads its items
                    // in its own constructor and a null item list is what marks it here.
                    foreach (RegistroNF nfSemItens in _nfs.Where(x => x.Itens == null))
                    {
                        SemItens.AppendLine(string.Format("{0} - Número nota fiscal '{1}' - ID '{2}'", nfSemItens.Mestre.RazaoSocial, nfSemItens.Mestre.NumeroNF, nfSemItens.Mestre.NotaFiscalID));
                    }
                }
            }
        }

        public int GerarArquivos()
        {
            // The generator gets the invoice list plus month and year, and its text is kept in
            // _arquivo for GeraDownload to write to disk later.
            RegistroArquivo reg = new RegistroArquivo(_nfs, _empresa, _contador, _status.ToString(), _perfilFiscal, _atividade.ToString(), _NomeArquivoMestre, _ChaveArquivoMestre, _confg);
            reg.Mes = _mesReferencia;
            reg.Ano = _anoReferencia;
            _arquivo.Append(reg.GerarArquivo());
            // Year and month use 0#, so month 3 becomes 03, and the extension is lowercased. For
            // example, year 2020, month 3, Normal, profile C1 and activity 0 give
            // SPED202003NormalC(Com Bloco D510)0 followed by the extension.
            _nomeArq = string.Format("SPED{0:0#}{1:0#}{2}{3}{4}{5}", _anoReferencia, _mesReferencia, _status.ToString(), _perfilFiscalNome, _atividade, _confg.ExtensaoSPED.ToLower());
            
            
            // gravar o arquivo na tabela e pegar o id para gravar nas notas
            AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED spedDados = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED();
            spedDados.EmpresaID = _empresaId;
            // Replace puts a space before the parenthesis, so the description shows "C (Com Bloco
            // D510)".
            spedDados.Descricao = string.Format("Arquivo SPED Ref.:{0:0#}/{1:0#} - Status: {2} - Perfil: {3} - Tipo: {4}", _mesReferencia, _anoReferencia, _status, _perfilFiscalNome.Replace("(", " ("), _atividade);
            spedDados.Mes = _mesReferencia;
            spedDados.Ano = _anoReferencia;
            spedDados.Status = _status.ToString();
            spedDados.Perfil = _perfilFiscal;
            spedDados.Tipo = _atividade;
            spedDados.NomeArquivo = _nomeArq;
            spedDados.Arquivo = _arquivo.ToString();
            spedDados.ContadorID = _contadorID;
            spedDados.CadastroID = _cadastroID;
            // The new id is read from _dtSPED after a successful insert. On failure _spedID stays
            // 0 and the invoices are not linked.
            bool insert = _dtSPED.Insert(ref spedDados).Success;
            _spedID = (insert ? _dtSPED._SPEDID : 0);

            if (insert)
            {
                _dtNota.Update_NFModelo2122_Importada_SPEDID(_idsNota, _spedID, _status);
            }

            return _spedID;
        }

        public string GeraDownload(string path)
        {
            // The folder is named id, underscore, year, unpadded month, status, profile name and
            // activity under path. For example, id 5 with year 2020 and month 3 gives
            // 5_20203NormalC(Com Bloco D510)0.
            string dir = string.Format(@"{0}/{6}_{1}{2}{3}{4}{5}", path, _anoReferencia, _mesReferencia, _status, _perfilFiscalNome, _atividade, _spedID);
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }


            geraPacote(dir);

            // Returned name matches the zip that geraPacote creates beside the folder, dir +
            // ".zip".
            return string.Format("{5}_{0}{1}{2}{3}{4}.zip", _anoReferencia, _mesReferencia, _status, _perfilFiscalNome, _atividade, _spedID);
        }

        /// <summary>
        /// Writes the text into the folder, replaces any zip of the same name lying next to the
        /// folder, and zips the folder's contents recursively with an empty filter. It then deletes
        /// the folder, so only the zip remains.
        /// </summary>
        private void geraPacote(string dir)
        {
            salvaArquivo(string.Format(@"{0}/{1}", dir, _nomeArq), _arquivo.ToString());

            string zip = string.Format(@"{0}.zip", dir);
            if (System.IO.File.Exists(zip))
            {
                System.IO.File.Delete(zip);
            }

            ICSharpCode.SharpZipLib.Zip.FastZip fzip = new ICSharpCode.SharpZipLib.Zip.FastZip();
            // The zip sits beside the folder, not inside it, so it is never packed into itself.
            fzip.CreateZip(zip, dir, true, "");
            System.IO.Directory.Delete(dir, true);
        }

        private void salvaArquivo(string nome, string conteudo)
        {
            if (System.IO.File.Exists(nome))
            {
                System.IO.File.Delete(nome);
            }
            // Any existing file is overwritten, and with ASCII encoding, characters outside ASCII
            // are written as the encoder's fallback character.
            ASCIIEncoding ascii = new ASCIIEncoding();
            System.IO.StreamWriter sw = new System.IO.StreamWriter(nome, false, ascii);
            sw.Write(conteudo);
            sw.Flush();
            sw.Close();
        }
    }
}
