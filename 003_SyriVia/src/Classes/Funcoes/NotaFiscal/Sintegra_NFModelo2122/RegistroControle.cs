using System;
using System.Collections.Generic;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using SyriVia.Classes.AcessoDados.Cadastros;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.BusinessObject;
using Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using SyriVia.Classes.AcessoDados.Configuracoes;

namespace SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo2122
{
    /// <summary>
    /// Registro principal do arquivo sintegra Notas modelo 21 /22
    /// </summary>
    public class RegistroControle
    {
        //nome do arquivo criado
        private string _nomeArq;
        //mes de referencia
        private int _mesReferencia;
        //ano de referencia
        private int _anoReferencia;
        //status para gerar o sintegra
        private eStatus _status;
        //nome do responsavel
        private string _nomeResponsavel;
        //id da empresa responsavel
        private int _empresaId;
        //uf da empresa responsavel
        private string _empresaUF;
        //id do usuario que gerou o sintegra
        private int _cadastroID;
        //id do sintegra gerado
        private Int32 _sintegraID;

        //Todas as notas modelo 21 e 22 selecionadas pelo periodo
        private List<RegistroNF> _nfs;
        
        //tipo de status 
        public enum eStatus
        {
            Normal = 0,
            Substituto = 1
        }

        public List<RegistroNF> NFs
        {
            get { return _nfs; }
            set { _nfs = value; }
        }

        public bool SintegraExistente
        {
            get { return _sintegraExistente; }
            set { _sintegraExistente = value; }
        }

        public bool RemessaExistente
        {
            get { return _remessaExistente; }
            set { _remessaExistente = value; }
        }

        bool _sintegraExistente;

        bool _remessaExistente;

        /// <summary>
        /// Contruir arquivo de saida
        /// </summary>
        private StringBuilder _arquivo = new StringBuilder();
        //acesso ao banco para configurações do sistema

        ConfiguracoesNF2122 _confg;
        //Busca dados da empresa responsavel
        Empresas _empresa;
        //Acesso aos dados da modelo 21e22 importadas
        Banco.NFModelo2122_Importada _dtNota;
        //Acesso aos dados do sintegra
        Banco.NFModelo2122_Sintegra _dtSintegra;
        //Acesso aos dados de remessa
        Banco.NFModelo2122_Remessa _dtRemessa;

        //Ids das notas, necessário para update da nota fiscal
        private string _idsNota = "";

        public StringBuilder SemItens = new StringBuilder();

        /// <summary>
        /// Controi a classe para geração de arquivos seguindo o leiaute versão 3.0 Sintegra
        /// </summary>        
        /// <param name="mesReferencia">Mês de referencia</param>
        /// <param name="anoReferencia">Ano de referencira</param>
        /// <param name="status">Staus de arquivo: Normal - Substituição</param>
        /// <param name="NomeResponsavel">Nome do responsável da empresa a ser integrado ao arquivo</param>
        public RegistroControle(int mesReferencia, int anoReferencia, eStatus status, string NomeResponsavel,Empresas empresa, UsuarioBO _usuario,ConfiguracoesNF2122 confg)
        {
            _mesReferencia = mesReferencia;
            _anoReferencia = anoReferencia;
            _status = status;
            _nomeResponsavel = NomeResponsavel;
            _empresaId = empresa.EmpresaID;
            _empresaUF = empresa.UF;
            // UserID must have a value. Reading .Value of an empty nullable throws
            // InvalidOperationException.
            _cadastroID = _usuario.UserID.Value;
            _empresa = empresa;
            _confg = confg;
            //alimenta a lista das nf selecionadas
            _nfs = new List<RegistroNF>();

            DateTime dtInicio = new DateTime(anoReferencia, mesReferencia, 1);
            // The period covers the whole reference month, from day 1 at 00:00:00 to the last day
            // at 23:59:59, because AddMonths(1) goes to the next month's first day and one second
            // is then taken off.
            DateTime dtFim = dtInicio.AddMonths(1).AddSeconds(-1);

            _dtSintegra = new Banco.NFModelo2122_Sintegra(_usuario);
            _sintegraExistente = true;

            // Invoices are loaded only when no file exists yet for this company, year, month and
            // status. Otherwise NFs and SemItens stay empty and only SintegraExistente is set to
            // true.
            if (_dtSintegra.SelectByCountAmf(_empresaId, anoReferencia, mesReferencia, status.ToString()) == 0)
            {
                _sintegraExistente = false;

                _dtRemessa = new Banco.NFModelo2122_Remessa(_usuario);
                _remessaExistente = true;

                // The remessa check runs only when no file exists, so RemessaExistente stays false
                // whenever SintegraExistente is true.
                if (_dtRemessa.SelectByCountAmf(_empresaId, anoReferencia, mesReferencia, status.ToString()) == 0)
                {
                    _remessaExistente = false;
                }

                _dtNota = new Banco.NFModelo2122_Importada(null);

                List<Dados.NFModelo2122_Importada> _modelo2122importada = _dtNota.SelectByPeriodoEmissao(dtInicio, dtFim, _empresaId, "");
                if (_modelo2122importada != null)
                {
                    foreach (Dados.NFModelo2122_Importada item in _modelo2122importada)
                    {
                        _nfs.Add(new RegistroNF(item, _usuario));
                        // This builds a comma-separated list of invoice IDs with no leading comma,
                        // e.g. "10,11,12". It is later passed as one argument to link the invoices
                        // to the generated file.
                        _idsNota += (_idsNota == "" ? item.NotaFiscalID.ToString() : "," + item.NotaFiscalID.ToString());
                    }

                    // A null Itens marks an invoice whose item lookup returned nothing. Each such
                    // invoice is listed in SemItens with its name, number and ID so it can be
                    // shown to the user.
                    foreach (RegistroNF comItens in _nfs.Where(x => x.Itens == null))
                    {
                        SemItens.AppendLine(string.Format("{0} - Número nota fiscal '{1}' - ID '{2}'", comItens.Mestre.RazaoSocial, comItens.Mestre.NumeroNF, comItens.Mestre.NotaFiscalID));
                    }
                }
            }
        }

        /// <summary>
        /// Gera o texto do arquivo que sera gravado
        /// </summary>
        /// <returns>Retorna o id do sintegra gravado</returns>
        public int GerarArquivos()
        {
            // This must run before GeraDownload, which writes _arquivo and _nomeArq as filled
            // here.
            RegistroArquivo arquivo = new RegistroArquivo(_nfs, _empresa, _status.ToString());

            arquivo.Mes = _mesReferencia;
            arquivo.Ano = _anoReferencia;
            arquivo.NomeResponsavel = _nomeResponsavel;

            _arquivo.Append(arquivo.GerarArquivo());

            // The "0#" format pads the month to two digits (month 3 becomes "03"), so file names
            // sort by period.
            _nomeArq = $"Sintegra{_anoReferencia:0#}{_mesReferencia:0#}{_status.ToString()}.txt";
            Dados.NFModelo2122_Sintegra sintegra = new Dados.NFModelo2122_Sintegra
            {
                EmpresaID = _empresaId,
                Descricao = $"Arquivo Sintegra Ref.:{_mesReferencia:0#}/{_anoReferencia:0#} - Status: {_status}",
                Mes = _mesReferencia,
                Ano = _anoReferencia,
                Status = _status.ToString(),
                NomeArquivo = _nomeArq,
                Arquivo = _arquivo.ToString(),
                NomeResponsavel = _nomeResponsavel,
                CadastroID = _cadastroID
            };

            bool _result = _dtSintegra.Insert(ref sintegra).Success;

            // On a failed insert the returned ID is 0 and no invoice is linked.
            _sintegraID = _result ? _dtSintegra._SintegraID : 0;

            if (_result)
            {
                // Invoices are linked to the new file only after the insert succeeds, so a failed
                // save leaves them unlinked.
                _dtNota.Update_NFModelo2122_Importada_SintegraID(_idsNota, _sintegraID, _status);
            }

            return _sintegraID;
        }

        /// <summary>
        /// Gera o pacote do arquivo para download
        /// </summary>
        /// <param name="path">Pasta fisica</param>        
        /// <returns></returns>
        public string GeraDownload(string path)
        {             
            //cria uma nova pasta de arquivos.
            string dir = $"{path}/{_sintegraID}_{_anoReferencia}{_mesReferencia}{_status}";

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            //Grava o pacote com o arquivo sintegra.
            geraPacote(dir);

            // This name matches the zip written next to the folder, because the zip path is the
            // folder path plus ".zip".
            return $"{_sintegraID}_{_anoReferencia}{_mesReferencia}{_status}.zip";
        }

        /// <summary>
        /// Monta o pacote para download
        /// </summary>
        /// <param name="dir">Diretorio a ser usado</param>        
        private void geraPacote(string dir)
        {
            //Gera o arquivo do sintegra no diretorio
            salvaArquivo($"{dir}/{_nomeArq}",_arquivo.ToString());
            
            string _zip = $"{dir}.zip";

            // Any old zip for the same ID, period and status is removed first, so the package
            // holds only the current file.
            if (File.Exists(_zip))
            {
                File.Delete(_zip);
            }

            FastZip fastZip = new FastZip();
            // The folder is zipped with its subfolders, and the empty filter string adds every
            // file in it.
            fastZip.CreateZip(_zip, dir, true, "");

            // The temporary folder is removed after zipping, so only the zip stays on disk.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Salva um arquivo de texto
        /// </summary>
        /// <param name="nome">Nome do arquivo</param>
        /// <param name="conteudo">conteudo do arquivo</param>
        private void salvaArquivo(string nome, string conteudo)
        {
            if (File.Exists(nome))
            {
                File.Delete(nome);
            }

            // Writes as ASCII, so any character outside ASCII, such as accented letters in names,
            // is written as '?'.
            ASCIIEncoding encoding = new ASCIIEncoding();

            StreamWriter str = new StreamWriter(nome, false, encoding);
            str.Write(conteudo);
            str.Flush();
            str.Close();
        }
    }

    public class RegistroNF
    {
        private Dados.NFModelo2122_Importada _mestre;
        internal Dados.NFModelo2122_Importada Mestre { get { return _mestre; } }

        private List<Dados.NFModelo2122_Importada_Itens> _itens;
        internal List<Dados.NFModelo2122_Importada_Itens> Itens { get { return _itens; } }

        public RegistroNF(Dados.NFModelo2122_Importada nota, UsuarioBO _usuario)
        {
            Banco.NFModelo2122_Importada_Itens dtItens = new Banco.NFModelo2122_Importada_Itens(_usuario);
            // Items are queried once per invoice as each RegistroNF is built, so a period with
            // many invoices runs that many queries.
            var _itens = dtItens.SelectByNotaFiscalID(nota.NotaFiscalID);

            _mestre = nota;
            this._itens = _itens;
        }
    }
}
