/*
 * Builds one month's SICI report for a company from the imported notes, stores it in the database
 * and packages it as a zip for download. The constructor first checks whether a SICI record
 * already exists for the company, year and month. Only when none exists does it load the month's
 * notes and fill the SICI object's municipality access counts, POP capacities, technology counts
 * and average prices from query results. GerarArquivos then renders the file through
 * RegistroArquivo, inserts it and links the loaded notes to the new SICI ID. GeraDownload must run
 * after GerarArquivos, because it uses the file name, content and ID that GerarArquivos stores in
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using static SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122.SICI;
using System.Xml.Serialization;
using System.IO;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122
{
    /// <summary>
    /// One instance covers a single company and reference month, both fixed in the constructor, and
    /// carries state from the constructor through GerarArquivos to GeraDownload.
    /// </summary>
    public class RegistroControle
    {
        /// <summary>
        /// Status written to the imported notes when they are linked to a SICI; GerarArquivos
        /// passes Normal.
        /// </summary>
        public enum eStatus
        {
            Normal,
            Substituto
        }

        /// <summary>
        /// User handed to RegistroNF for item queries and to the data access object that performs
        /// the insert.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _usuario;
        
        /// <summary>
        /// File name set by GerarArquivos, for example SICI202303.xml for March 2023; geraPacote
        /// saves the content under this name inside the package folder.
        /// </summary>
        private String _nomeArq;
        private int _mesReferencia;
        private int _anoReferencia;
        private int _empresaId;
        private string _empresaUF;
        /// <summary>
        /// Stored as CadastroID on the inserted SICI record.
        /// </summary>
        private int _cadastroID;
        /// <summary>
        /// ID of the inserted SICI record, or 0 when the insert fails; it prefixes the package
        /// folder and zip names.
        /// </summary>
        private int _siciID;
        private eStatus _status;
        /// <summary>
        /// SICI object received from the caller; the constructor fills its sections and
        /// RegistroArquivo renders it.
        /// </summary>
        private SICI _sici;
        private List<RegistroNF> _nfs;
        private bool _siciExistente;
        private Empresas _empresa;
        /// <summary>
        /// Created only in the constructor branch where no SICI exists yet; GerarArquivos calls
        /// through it to update the notes.
        /// </summary>
        private Classes.AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Importada _dtNota;
        /// <summary>
        /// Built without a user for the existence count, then replaced in GerarArquivos by one
        /// built with _usuario for the insert.
        /// </summary>
        private Classes.AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_SICI _dtSICI;
        /// <summary>
        /// Generated file content; GerarArquivos appends to it and geraPacote writes it out, so it
        /// stays empty until GerarArquivos runs.
        /// </summary>
        private StringBuilder _arquivo = new StringBuilder();
        /// <summary>
        /// Comma-separated IDs of the loaded notes, e.g. notes 10, 11 and 12 give "10,11,12"; empty
        /// when no notes were loaded.
        /// </summary>
        private String _idsNota = "";
        /// <summary>
        /// One line per loaded note whose item list came back null, giving company name, note
        /// number and ID, for the caller to report.
        /// </summary>
        public StringBuilder SemItens = new StringBuilder();

        /// <summary>
        /// Loaded notes for the period, in query order; stays an empty list when a SICI already
        /// exists.
        /// </summary>
        public List<RegistroNF> NFs
        {
            get { return _nfs; }
            set { _nfs = value; }
        }

        /// <summary>
        /// True when a SICI already exists for the company and period; in that case the constructor
        /// loads no notes and assigns none of _sici's lists.
        /// </summary>
        public bool SICIExistente
        {
            get { return _siciExistente; }
            set { _siciExistente = value; }
        }

        /// <summary>
        /// Reads EmpresaID and UF from empresa, so empresa must not be null; new DateTime throws
        /// ArgumentOutOfRangeException when the month is outside 1 to 12.
        /// </summary>
        public RegistroControle(int mesReferencia, int anoReferencia,
                                SICI sici, Empresas empresa, int cadastroID,
            SyriVia.BusinessObject.UsuarioBO usuario)
        {
            _mesReferencia = mesReferencia;
            _anoReferencia = anoReferencia;
            _empresaId = empresa.EmpresaID;
            _empresaUF = empresa.UF;
            _cadastroID = cadastroID;
            _empresa = empresa;

            _sici = sici;
            // The reference month and year are stored on the SICI object that RegistroArquivo
            // later renders.
            _sici.mesReferencia = _mesReferencia;
            _sici.anoReferencia = _anoReferencia;
            _usuario = usuario;
            _nfs = new List<RegistroNF>();
            // The period runs from the first of the month to one second before the next month,
            // e.g. March 2023 gives 2023-03-01 00:00:00 to 2023-03-31 23:59:59, which covers every
            // emission time in that month.
            DateTime dtini = new DateTime(anoReferencia, mesReferencia, 1);
            DateTime dtfim = dtini.AddMonths(1).AddSeconds(-1);

            _dtSICI = new Classes.AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_SICI(null);
            _siciExistente = true;
            // A nonzero count means a SICI already exists for this company, year and month, so
            // nothing below runs and SICIExistente stays true.
            if (_dtSICI.SelectByCountAmf(_empresaId, anoReferencia, mesReferencia) == 0)
            {
                _siciExistente = false;
                _dtNota = new Classes.AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Importada(null);
                List<NFModelo2122_Importada> nfs;
                nfs = _dtNota.SelectByPeriodoEmissao(dtini, dtfim, _empresaId, "");
                if (nfs != null)
                {
                    // Each note becomes a RegistroNF, whose constructor queries its items; the
                    // note's ID is appended to _idsNota in the same pass, so the IDs follow the
                    // order of _nfs.
                    foreach (NFModelo2122_Importada nota in nfs)
                    {
                        _nfs.Add(new RegistroNF(nota, usuario));
                        _idsNota += (_idsNota != "" ? "," : "")
                                    + nota.NotaFiscalID;
                    }
                    // Runs after every note is wrapped and lists those whose item query returned
                    // null.
                    foreach (RegistroNF nf in _nfs.Where(x => x.Itens == null))
                    {
                        SemItens.AppendLine(string.Format("{0} - Número nota fiscal '{1}' - ID '{2}'", nf.Mestre.RazaoSocial,
                            nf.Mestre.NumeroNF, nf.Mestre.NotaFiscalID));
                    }
                }

                List<AcessoMunicipio> acessosMun = new List<AcessoMunicipio>();
                // Each row gives one municipality with PF and PJ access counts; an empty
                // MunicipioCodIBGE becomes a null code, while COUNTPF and COUNTPJ go through
                // Int32.Parse and throw on empty or non-numeric text.
                DataTable dt = _dtNota.SelectByPeriodoEmissaoMunicipioTipo(dtini, dtfim, _empresaId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        AcessoMunicipio acessoMun = new AcessoMunicipio();
                        acessoMun.CodMunicipio = dr["MunicipioCodIBGE"].ToString() != ""
                                                     ? (int?)Int32.Parse(dr["MunicipioCodIBGE"].ToString())
                                                     : null;
                        acessoMun.QtdeTotalAcessosPF = Int32.Parse(dr["COUNTPF"].ToString());
                        acessoMun.QtdeTotalAcessosPJ = Int32.Parse(dr["COUNTPJ"].ToString());

                        acessosMun.Add(acessoMun);
                    }
                }
                // Assigned even when the query returns no rows, so the SICI gets an empty list
                // rather than none; the same holds for the sections below.
                _sici.AcessosMunicipios = acessosMun;

                List<CapacidadePOP> capsPop = new List<CapacidadePOP>();
                // Capacity per municipality is parsed with Decimal.Parse, which uses the current
                // culture, so the decimal separator in the returned text has to match it.
                dt = _dtNota.SelectByPeriodoEmissaoCapacidadeTotalEmMegas(dtini, dtfim, _empresaId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        CapacidadePOP capPop = new CapacidadePOP();
                        capPop.CodMunicipio = dr["MunicipioCodIBGE"].ToString() != ""
                                                  ? (int?)Int32.Parse(dr["MunicipioCodIBGE"].ToString())
                                                  : null;
                        capPop.Capacidade = Decimal.Parse(dr["Capacidade"].ToString());

                        capsPop.Add(capPop);
                    }
                }
                _sici.CapacidadesPOP = capsPop;

                List<QtdeTecnologia> qtdeTecScoll = new List<QtdeTecnologia>();
                // Rows come per municipality and technology group; rows sharing a municipality
                // code are merged into one QtdeTecnologia whose TEC list grows by one Tecnologia
                // per row.
                dt = _dtNota.SelectByPeriodoEmissaoQtdeTecnologia(dtini, dtfim, _empresaId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        QtdeTecnologia qtdeTec = new QtdeTecnologia();
                        qtdeTec.CodMunicipio = dr["MunicipioCodIBGE"].ToString() != ""
                                                  ? (int?)Int32.Parse(dr["MunicipioCodIBGE"].ToString())
                                                  : null;

                        QtdeTecnologia.Tecnologia tec = new QtdeTecnologia.Tecnologia();
                        qtdeTec.TEC = new List<QtdeTecnologia.Tecnologia>();
                        // The first row for a code adds a new entry; nullable equality also treats
                        // two null codes as equal, so all rows without a code merge into one
                        // entry. E.g. rows (1234567, group 2) and (1234567, group 5) yield one
                        // entry whose TEC holds types A and D.
                        if (!qtdeTecScoll.Any(l => l.CodMunicipio == qtdeTec.CodMunicipio))
                        {
                            addTEC(dr, tec);
                            qtdeTec.TEC.Add(tec);
                            qtdeTecScoll.Add(qtdeTec);
                        }
                        else
                        {
                            // The qtdeTec built for this row is dropped here, and its Tecnologia
                            // joins the existing entry for the same code.
                            addTEC(dr, tec);
                            qtdeTecScoll[qtdeTecScoll.FindIndex(l => l.CodMunicipio == qtdeTec.CodMunicipio)].TEC.Add(tec);
                        }
                    }
                }
                _sici.QtdesTecnologia = qtdeTecScoll;

                List<PrecoMedio> precoMedios = new List<PrecoMedio>();
                // Average prices per UF for each speed band, without suffix and with PJ; an empty
                // column becomes 0 instead of reaching Decimal.Parse.
                dt = _dtNota.SelectByPeriodoEmissaoPrecosMedios(dtini, dtfim, _empresaId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        PrecoMedio pm = new PrecoMedio();
                        pm.UF = dr["UF"].ToString();
                        pm.PrecoMedioMenorIgual512k = dr["PrecoMedioMenorIgual512k"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedioMenorIgual512k"].ToString());
                        pm.PrecoMedio512kentre2m = dr["PrecoMedio512kentre2m"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedio512kentre2m"].ToString());
                        pm.PrecoMedio2mentre12m = dr["PrecoMedio2mentre12m"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedio2mentre12m"].ToString());
                        pm.PrecoMedio12mentre34m = dr["PrecoMedio12mentre34m"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedio12mentre34m"].ToString());
                        pm.PrecoMedioMaior34m = dr["PrecoMedioMaior34m"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedioMaior34m"].ToString());
                        pm.PrecoMedioMenorIgual512kPJ = dr["PrecoMedioMenorIgual512kPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedioMenorIgual512kPJ"].ToString());
                        pm.PrecoMedio512kentre2mPJ = dr["PrecoMedio512kentre2mPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedio512kentre2mPJ"].ToString());
                        pm.PrecoMedio2mentre12mPJ = dr["PrecoMedio2mentre12mPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedio2mentre12mPJ"].ToString());
                        pm.PrecoMedio12mentre34mPJ = dr["PrecoMedio12mentre34mPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedio12mentre34mPJ"].ToString());
                        pm.PrecoMedioMaior34mPJ = dr["PrecoMedioMaior34mPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMedioMaior34mPJ"].ToString());

                        precoMedios.Add(pm);
                    }
                }
                _sici.PrecosMedios = precoMedios;

                List<PrecoMedioDedicado> precoMedioDedicados = new List<PrecoMedioDedicado>();
                // Same pattern for prices below and above 1m, dedicated or not, for PF and PJ;
                // empty values become 0.
                dt = _dtNota.SelectByPeriodoEmissaoPrecosMediosDedicados(dtini, dtfim, _empresaId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        PrecoMedioDedicado pmd = new PrecoMedioDedicado();
                        pmd.UF = dr["UF"].ToString();
                        pmd.PrecoMenor1mNaoDedicadoPF = dr["PrecoMenor1mNaoDedicadoPF"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMenor1mNaoDedicadoPF"].ToString());
                        pmd.PrecoMenor1mDedicadoPF = dr["PrecoMenor1mDedicadoPF"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMenor1mDedicadoPF"].ToString());
                        pmd.PrecoMaior1mNaoDedicadoPF = dr["PrecoMaior1mNaoDedicadoPF"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMaior1mNaoDedicadoPF"].ToString());
                        pmd.PrecoMaior1mDedicadoPF = dr["PrecoMaior1mDedicadoPF"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMaior1mDedicadoPF"].ToString());
                        pmd.PrecoMenor1mNaoDedicadoPJ = dr["PrecoMenor1mNaoDedicadoPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMenor1mNaoDedicadoPJ"].ToString());
                        pmd.PrecoMenor1mDedicadoPJ = dr["PrecoMenor1mDedicadoPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMenor1mDedicadoPJ"].ToString());
                        pmd.PrecoMaior1mNaoDedicadoPJ = dr["PrecoMaior1mNaoDedicadoPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMaior1mNaoDedicadoPJ"].ToString());
                        pmd.PrecoMaior1mDedicadoPJ = dr["PrecoMaior1mDedicadoPJ"].ToString() == "" ? 0 : Decimal.Parse(dr["PrecoMaior1mDedicadoPJ"].ToString());
                        
                        precoMedioDedicados.Add(pmd);
                    }
                }
                _sici.PrecosMediosDedicados = precoMedioDedicados;
            }
        }

        /// <summary>
        /// Maps GrupoSiciTecnologia codes 2 to 16 onto Tipo letters A to O in order (2 is A, 9 is
        /// H, 16 is O) and parses the same capacity and speed-band columns for every group. Any
        /// other code leaves the Tecnologia with its default values, and the caller adds it either
        /// way. Each numeric column must hold parseable text, since empty text throws.
        /// </summary>
        static void addTEC(DataRow dr, QtdeTecnologia.Tecnologia tec)
        {
            // Every branch reads the same seven columns; only the Tipo letter differs.
            if (dr["GrupoSiciTecnologia"].ToString() == "2")
            {
                tec.Tipo = "A";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "3")
            {
                tec.Tipo = "B";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "4")
            {
                tec.Tipo = "C";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "5")
            {
                tec.Tipo = "D";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "6")
            {
                tec.Tipo = "E";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "7")
            {
                tec.Tipo = "F";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "8")
            {
                tec.Tipo = "G";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "9")
            {
                tec.Tipo = "H";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "10")
            {
                tec.Tipo = "I";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "11")
            {
                tec.Tipo = "J";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "12")
            {
                tec.Tipo = "K";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "13")
            {
                tec.Tipo = "L";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "14")
            {
                tec.Tipo = "M";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "15")
            {
                tec.Tipo = "N";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
            else if (dr["GrupoSiciTecnologia"].ToString() == "16")
            {
                // Highest code handled; 16 gives O.
                tec.Tipo = "O";
                tec.CapacidadePOP = Decimal.Parse(dr["CapacidadePOP"].ToString());
                tec.MenorIgual512KB = Int32.Parse(dr["MenorIgual512KB"].ToString());
                tec.Maior512KB = Int32.Parse(dr["Maior512KB"].ToString());
                tec.Menor2MB = Int32.Parse(dr["Menor2MB"].ToString());
                tec.Maior2MBMenorIgual12MB = Int32.Parse(dr["Maior2MBMenorIgual12MB"].ToString());
                tec.Maior12MBMenorIgual34MB = Int32.Parse(dr["Maior12MBMenorIgual34MB"].ToString());
                tec.Maior34MB = Int32.Parse(dr["Maior34MB"].ToString());
            }
        }

        /// <summary>
        /// Renders the SICI file, stores it as a new SICI record and links the loaded notes to it,
        /// returning the new ID or 0 when the insert fails. It sets _arquivo, _nomeArq and _siciID,
        /// which GeraDownload relies on.
        /// </summary>
        public int GerarArquivos()
        {
            /* Efetua a geração dos arquivos */
            RegistroArquivo arq = new RegistroArquivo(_nfs, _empresa, _sici);
            // Content is appended to _arquivo, so a second call would add the new content after
            // the first.
            _arquivo.Append(arq.GerarArquivo());

            // {0:0#} pads to at least two digits: year 2023 stays 2023 and month 3 becomes 03,
            // giving SICI202303.xml.
            _nomeArq = String.Format("SICI{0:0#}{1:0#}.xml", _anoReferencia, _mesReferencia);

            // The description puts month before year, e.g. "Arquivo SICI Ref.:03/2023", while the
            // file name puts the year first.
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI dtsici =
                new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SICI
                {
                    EmpresaID = _empresaId,
                    Descricao = String.Format("Arquivo SICI Ref.:{0:0#}/{1:0#}", _mesReferencia, _anoReferencia),
                    Mes = _mesReferencia,
                    Ano = _anoReferencia,
                    NomeArquivo = _nomeArq,
                    Arquivo = _arquivo.ToString(),
                    CadastroID = _cadastroID
                };
            // The ID assigned on insert is read from _SICIID of this same object after Insert
            // returns.
            _dtSICI = new Classes.AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_SICI(_usuario);
            bool retorno = _dtSICI.Insert(ref dtsici).Success;
            _siciID = retorno ? _dtSICI._SICIID : 0;

            // Notes are updated only after a successful insert, so a failed insert leaves them
            // unlinked.
            if (retorno)
            {
                // All notes listed in _idsNota receive the new SICI ID and status Normal in a
                // single update call.
                _status = eStatus.Normal;
                //efetua o update na tabela importada
                _dtNota.Update_NFModelo2122_Importada_SICIId(_idsNota, _siciID, _status);
            }

            return _siciID;
        }

        /// <summary>
        /// Writes the file into a folder named after SICI ID, year and month under path, zips it
        /// and returns the zip's name relative to path. The month is not padded here: ID 15, year
        /// 2023, month 3 give folder path/15_20233 and return 15_20233.zip.
        /// </summary>
        public String GeraDownload(String path)
        {
            /* Gerando Pacote */
            string dirSICI = string.Format("{0}/{3}_{1}{2}", path, _anoReferencia, _mesReferencia, _siciID);
            // An existing folder of the same name is reused; geraPacote deletes it once the zip is
            // made.
            if (!Directory.Exists(dirSICI))
            {
                Directory.CreateDirectory(dirSICI);
            }

            geraPacote(dirSICI);

            // Matches the name geraPacote gives the zip, which sits next to the folder inside
            // path.
            return String.Format("{2}_{0}{1}.zip", _anoReferencia, _mesReferencia, _siciID);
        }

        /// <summary>
        /// Saves the content under _nomeArq inside dir, zips dir into dir.zip and deletes dir,
        /// leaving only the zip.
        /// </summary>
        private void geraPacote(String dir)
        {
            salvaArquivo(
                String.Format("{0}/{1}",
                              dir, _nomeArq),
                _arquivo.ToString());

            string zipArq = String.Format("{0}.zip", dir);
            // An older zip with the same name is removed before CreateZip writes the new one.
            if (File.Exists(zipArq))
                File.Delete(zipArq);
            ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();
            // recurse is true, so subfolders of dir are included; the zip lives beside dir, not
            // inside it, so it is not part of its own contents.
            fz.CreateZip(zipArq, dir, true, "");

            // Recursive delete removes the folder and the saved file once they are in the zip.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes conteudo to nome using ASCIIEncoding, which replaces every character outside
        /// ASCII, such as accented letters, with '?'.
        /// </summary>
        private void salvaArquivo(String nome,
                                  String conteudo)
        {
            // Any existing file is deleted first, and the writer is then opened with append set to
            // false.
            if (File.Exists(nome))
            {
                File.Delete(nome);
            }

            StreamWriter arquivo;

            ASCIIEncoding encoding = new ASCIIEncoding();
            arquivo = new StreamWriter(nome, false, encoding);
            arquivo.Write(conteudo);
            // Flush and Close release the file before geraPacote zips the folder.
            arquivo.Flush();
            arquivo.Close();
        }
    }
}
