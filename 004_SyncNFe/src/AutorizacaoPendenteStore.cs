using System.Text.Json;
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;

namespace SyncNFe;

/// <summary>
/// The durable record of authorizations the tax authority confirmed and the web service has not
/// finalized yet: one JSON file per note (&lt;NotaFiscalID&gt;.json, with its state) under
/// &lt;model&gt;/pendencias-autorizacao/escopos/&lt;API scope&gt;/&lt;EmpresaID&gt;-&lt;CNPJ&gt;, so the same
/// company on two servers never shares records. The form replays them every cycle until the web
/// service confirms; the callers clear the company key before saving.
/// </summary>
internal sealed class AutorizacaoPendenteStore
{
    private static readonly string[] Tipos = { "NFe", "NFCom" };
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _sync = new();
    private readonly string _dataPath;
    private readonly string _apiBaseAddress;
    private readonly int _empresaID;
    private readonly string _cnpj;

    public AutorizacaoPendenteStore(string dataPath, string apiBaseAddress, int empresaID, string cnpj)
    {
        _dataPath = dataPath;
        _apiBaseAddress = apiBaseAddress;
        _empresaID = empresaID;
        _cnpj = cnpj;
    }

    private sealed class Registro
    {
        public AutorizacaoPendenteEstado Estado { get; set; }
        public AutorizacaoFinalizarRequest Request { get; set; } = new();
    }

    /// <summary>Writes the note's record (replacing the one before) through a temporary file.</summary>
    public void Salvar(string tipo, AutorizacaoFinalizarRequest request, AutorizacaoPendenteEstado estado = AutorizacaoPendenteEstado.Finalizacao)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.NotaFiscalID <= 0)
        {
            throw new ArgumentException("A pendência de autorização precisa do NotaFiscalID.", nameof(request));
        }

        var caminho = Caminho(tipo, request.NotaFiscalID);
        var json = JsonSerializer.Serialize(new Registro { Estado = estado, Request = request }, JsonOptions);
        lock (_sync)
        {
            ConfigManagerService.WriteAllTextAtomic(caminho, json);
        }
    }

    public void Remover(string tipo, long notaFiscalID)
    {
        lock (_sync)
        {
            var caminho = Caminho(tipo, notaFiscalID);
            if (File.Exists(caminho))
            {
                File.Delete(caminho);
            }
        }
    }

    /// <summary>False when the note has no record (an unreadable one reads as absent).</summary>
    public bool TryCarregar(string tipo, long notaFiscalID, out AutorizacaoFinalizarRequest request, out AutorizacaoPendenteEstado estado)
    {
        request = null!;
        estado = AutorizacaoPendenteEstado.Finalizacao;
        Registro? registro;
        lock (_sync)
        {
            var caminho = Caminho(tipo, notaFiscalID);
            if (!File.Exists(caminho))
            {
                return false;
            }

            try
            {
                registro = JsonSerializer.Deserialize<Registro>(File.ReadAllText(caminho), JsonOptions);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        if (registro?.Request == null || registro.Request.NotaFiscalID != notaFiscalID)
        {
            return false;
        }

        request = registro.Request;
        estado = registro.Estado;
        return true;
    }

    /// <summary>Every note with a record, NFe and NFCom.</summary>
    public IEnumerable<(string Tipo, long NotaFiscalID)> Listar()
    {
        var pendencias = new List<(string Tipo, long NotaFiscalID)>();
        lock (_sync)
        {
            foreach (var tipo in Tipos)
            {
                var pasta = Raiz(tipo);
                if (!Directory.Exists(pasta))
                {
                    continue;
                }

                foreach (var arquivo in Directory.GetFiles(pasta, "*.json"))
                {
                    if (long.TryParse(Path.GetFileNameWithoutExtension(arquivo), out var notaFiscalID) && notaFiscalID > 0)
                    {
                        pendencias.Add((tipo, notaFiscalID));
                    }
                }
            }
        }

        return pendencias;
    }

    private string Raiz(string tipo)
        => FiscalDataPaths.PendenciasScopedRoot(_dataPath, NormalizarTipo(tipo), _apiBaseAddress, _empresaID, _cnpj);

    private string Caminho(string tipo, long notaFiscalID)
        => Path.Combine(Raiz(tipo), notaFiscalID + ".json");

    private static string NormalizarTipo(string tipo)
    {
        foreach (var conhecido in Tipos)
        {
            if (string.Equals(tipo, conhecido, StringComparison.OrdinalIgnoreCase))
            {
                return conhecido;
            }
        }

        throw new ArgumentException("Tipo fiscal sem pendências de autorização.", nameof(tipo));
    }
}
