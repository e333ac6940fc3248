/*
 * Builds and stores the DICI export of one company and reference month. Rows come from the caller
 * or, when none are passed, from the database; without rows GerarArquivos inserts nothing. When no
 * DICI exists for the period yet, the constructor reads a per-note summary with item counts, with
 * no item query per note, and lists item-less notes in SemItens. GerarArquivos inserts the record
 * and links the period's notes. GeraDownload then needs the record's GUID to name the zip, and
 * stores the zip's relative path on the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62;

public class RegistroControle
{
    private readonly UsuarioBO _usuario;
    private string _nomeArq;
    private readonly int _mesReferencia;
    private readonly int _anoReferencia;
    private readonly int _empresaId;
    private readonly int _cadastroID;
    private int _diciID;
    private Guid? _diciGuid;
    public string CaminhoArquivo { get; private set; }
    private readonly StringBuilder _arquivo = new();
    private List<RegistroNF> _nfs;
    public List<RegistroNF> NFs { get => _nfs; set => _nfs = value; }
    private bool _diciExistente;
    public bool DICIExistente { get => _diciExistente; set => _diciExistente = value; }
    private bool _listDiciExistente;
    public bool ListDiciExistente { get => _listDiciExistente; set => _listDiciExistente = value; }
    private Banco.NFModelo62 _dtNota;
    public StringBuilder SemItens = new();

    public enum eStatus
    {
        Normal,
        Substituto
    }
    private Banco.NFModelo62_DICI _dtDICI;
    private List<DICI> _listDici;
    /// <summary>
    /// Passes listDici as null so the other constructor loads the rows from the database.
    /// </summary>
    public RegistroControle(
    UsuarioBO usuario,
    int mesReferencia,
    int anoReferencia,
    Empresas empresa,
    int cadastroID)
    : this(mesReferencia, anoReferencia, empresa, cadastroID, listDici: null, usuario)
    {
    }

    public RegistroControle(
    int mesReferencia,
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
        _usuario = usuario;
        _nfs = [];
        _dtDICI = new Banco.NFModelo62_DICI(usuario);
        // Only null triggers the load; an empty list passed in is kept and makes ListDiciExistente
        // false.
        _listDici = listDici ?? _dtDICI.SelectByDICIPeriodoEmissao(mesReferencia, anoReferencia, _empresaId);
        _listDiciExistente = _listDici != null && _listDici.Count > 0;
        _diciExistente = true;
        // A zero count means no DICI exists for the period; otherwise _dtNota stays null and no
        // notes are listed.
        if (_dtDICI.SelectByCountDICI(_empresaId, anoReferencia, mesReferencia) == 0)
        {
            _diciExistente = false;
            _dtNota = new(usuario);
            var notasPendentes = _dtNota.SelectResumoNotasDICIPorPeriodo(_empresaId, mesReferencia, anoReferencia);
            if (notasPendentes != null)
            {
                // NotaFiscalID, NumeroNF and TotalItens are converted directly, so a database null
                // in any of them throws.
                foreach (System.Data.DataRow row in notasPendentes.Rows)
                {
                    var nota = new Dados.NFModelo62
                    {
                        NotaFiscalID = Convert.ToInt64(row["NotaFiscalID"]),
                        NumeroNF = Convert.ToInt32(row["NumeroNF"])
                    };
                    var destinatario = new Dados.NFModelo62_Destinatario
                    {
                        Razao = row["Razao"]?.ToString(),
                        NomeFantasia = row["NomeFantasia"]?.ToString()
                    };

                    // Uses the constructor that takes the item count, so no item list is loaded
                    // for each note.
                    _nfs.Add(new RegistroNF(nota, Convert.ToInt32(row["TotalItens"]), destinatario));
                }

                foreach (var nf in _nfs.Where(x => x.TotalItens == 0))
                {
                    // NomeFantasia comes first. When it is blank or whitespace, Razao is used, and
                    // an empty string if that is missing too.
                    var razao = nf.Destinatario?.NomeFantasia;
                    if (string.IsNullOrWhiteSpace(razao))
                        razao = nf.Destinatario?.Razao ?? string.Empty;
                    SemItens.AppendLine($"{razao} - Numero nota fiscal '{nf.Mestre.NumeroNF}' - ID '{nf.Mestre.NotaFiscalID}'");
                }
            }
        }
    }

    public int GerarArquivos()
    {
        // Returning here leaves the GUID unset, so GeraDownload later returns null.
        if (!_listDiciExistente)
            return 0;

        RegistroArquivo reg = new RegistroArquivo(_mesReferencia, _anoReferencia, _listDici);
        _arquivo.Append(reg.GerarArquivo());
        _nomeArq =
            $"DICI{_anoReferencia:0#}{_mesReferencia:0#}.csv";
        var dici = new Dados.NFModelo62_DICI
        {
            EmpresaID = _empresaId,
            Descricao = $"Arquivo DICI Ref.:{_mesReferencia:0#}/{_anoReferencia:0#}",
            Mes = _mesReferencia,
            Ano = _anoReferencia,
            NomeArquivo = _nomeArq,
            Arquivo = _arquivo.ToString(),
            CadastroID = _cadastroID
        };
        _dtDICI = new Banco.NFModelo62_DICI(_usuario);
        var inseriu = _dtDICI.Insert(ref dici).Success;
        // The id and GUID are read back from dici after the insert; on failure they become 0 and
        // null.
        _diciID = inseriu ? dici.DICIID : 0;
        _diciGuid = inseriu ? dici.GUID : (Guid?)null;
        // Notes are linked by company and period rather than by an ID list. This happens only when
        // the constructor loaded them, which is when no DICI existed beforehand.
        if (inseriu && _dtNota != null)
        {
            _dtNota.Update_NFModelo62_DICIIdPorPeriodo(_empresaId, _mesReferencia, _anoReferencia, _diciID,
                eStatus.Normal);
        }
        return _diciID;

    }

    public string GeraDownload(string path)
    {
        if (!_diciGuid.HasValue)
            return null;

        // The zip name carries the year, the padded month and the record's GUID, so it differs for
        // each inserted record.
        var fileName = BuildFileName("DICI", _anoReferencia, _mesReferencia, _diciGuid.Value);
        // The folder takes the zip's name without ".zip". geraPacote appends ".zip" to the folder
        // path, so the zip lands in path under fileName.
        var dir = Path.Combine(path, Path.GetFileNameWithoutExtension(fileName));

        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

        geraPacote(dir);

        // The path is built from fixed segments and fileName only, independent of the path
        // argument.
        CaminhoArquivo = BuildRelativePath("DICIGerados", fileName);

        // If storing the path fails, null is returned even though the zip exists and
        // CaminhoArquivo is already set.
        if (!_dtDICI.UpdateCaminhoArquivo(_diciGuid.Value, CaminhoArquivo).Success)
            return null;

        return CaminhoArquivo;
    }

    private void geraPacote(string dir)
    {
        salvaArquivo($"{dir}/{_nomeArq}", _arquivo.ToString());
        var arquivoZip = $"{dir}.zip";
        // An older zip with the same name is deleted first.
        if (File.Exists(arquivoZip)) File.Delete(arquivoZip);

        var fz = new FastZip();
        fz.CreateZip(arquivoZip, dir, true, String.Empty);
        // Only the zip remains after the folder is deleted.
        Directory.Delete(dir, true);
    }

    private void salvaArquivo(string nome, string conteudo)
    {
        if (File.Exists(nome)) File.Delete(nome);

        var fs = new StreamWriter(nome);
        // By default StreamWriter writes UTF-8 without a mark, and the leading U+FEFF from
        // ConvertStringToUtf8Bom becomes the file's byte order mark.
        fs.Write(ConvertStringToUtf8Bom(conteudo));

        fs.Flush();
        fs.Close();
    }
        
    /// <summary>
    /// Returns the source with U+FEFF in front, because GetString decodes the preamble bytes along
    /// with the rest instead of dropping them.
    /// </summary>
    private string ConvertStringToUtf8Bom(string source)
    {
        var bytes = Encoding.UTF8.GetBytes(source);
        var bytesComBom = Encoding.UTF8.GetPreamble().Concat(bytes).ToArray();
        return new UTF8Encoding(true).GetString(bytesComBom);
    }

    /// <summary>
    /// For example, tipo "DICI", year 987 and month 3 give "DICI_098703_", then the GUID as 32 hex
    /// digits without hyphens, then ".zip".
    /// </summary>
    private static string BuildFileName(string tipo, int ano, int mes, Guid guid) =>
    $"{tipo}_{ano:0000}{mes:00}_{guid:N}.zip";

    /// <summary>
    /// For example, pasta "DICIGerados" gives "/Files/NFModelo62/DICIGerados/" followed by the file
    /// name.
    /// </summary>
    private static string BuildRelativePath(string pasta, string fileName) =>
    $"/Files/NFModelo62/{pasta}/{fileName}";
}
