/*
 * Opens an authenticated SOAP session with the remote file-transfer service, downloads return
 * files block by block, and uploads remittance files. OpenAsync must run first: it decodes the
 * local key file through the native library, creates a session whose control token is kept in
 * _sessionControl, encrypts the server's challenge with the decoded key and sends it back to
 * enable the session. Every later call, including the session close in Dispose, sends that token
 * as CTRL. All requests go through CallAsync, and the Parse helpers read reply fields by local
 * name with defaults when a field is missing.
 */
using System.Text;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Xml;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;

namespace SyriVia.Services.Payments;

internal sealed class BradescoWebTaClient : IDisposable
{
    private readonly string _endpoint;
    private readonly string _keyFilePath;
    private readonly string _keyPassword;
    private readonly int _blockSize;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Filled by OpenAsync from the key file and used only to encrypt the session challenge; it
    /// stays null until OpenAsync runs.
    /// </summary>
    private byte[] _key;
    /// <summary>
    /// Set by CreateSessionAsync before the reply is validated, so Dispose may try to close a
    /// session even when OpenAsync later threw.
    /// </summary>
    private string _sessionControl;

    /// <summary>
    /// Writes the client id and key into caller-allocated buffers sized in OpenAsync; OpenAsync
    /// treats any return value other than 1 as failure.
    /// </summary>
    [DllImport(@"DLLBradesco\WEBTAEncoderLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int fDecodeKeyFileEx(
        [MarshalAs(UnmanagedType.LPStr)] string filename,
        [MarshalAs(UnmanagedType.LPStr)] string senha,
        [MarshalAs(UnmanagedType.LPStr)] StringBuilder idCliente,
        byte[] key,
        [MarshalAs(UnmanagedType.LPStr)] StringBuilder msgErro);

    /// <summary>
    /// Writes ciphertext into the caller's output buffer and reports how many of its bytes are used
    /// through the out parameter; a return value other than 1 is treated as failure.
    /// </summary>
    [DllImport(@"DLLBradesco\WEBTAEncoderLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int fEncodeBuffer(
        byte[] bufferParaCriptografar,
        int tamBufferParaCriptografar,
        byte[] bufferSaidaCriptografado,
        out int tamBufferSaidaCriptografado,
        byte[] chave);

    public BradescoWebTaClient(string endpoint, string keyFilePath, string keyPassword, int blockSize)
    {
        _endpoint = endpoint.Trim();
        _keyFilePath = keyFilePath;
        _keyPassword = keyPassword;
        // A zero or negative block size falls back to 8192 bytes per download request.
        _blockSize = blockSize <= 0 ? 8192 : blockSize;
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    }

    /// <summary>
    /// Steps must run in this order: the key is needed to encrypt the challenge, and the challenge
    /// only exists after criarSessao has returned it.
    /// </summary>
    public async Task OpenAsync()
    {
        var msgErro = new StringBuilder(512);
        var clientId = new StringBuilder(21);
        _key = new byte[16];
        if (fDecodeKeyFileEx(_keyFilePath, _keyPassword, clientId, _key, msgErro) != 1)
        {
            throw new InvalidOperationException("Nao foi possivel decodificar a chave WebTA do Bradesco.");
        }

        var desafio = await CreateSessionAsync(clientId.ToString());
        var desafioBytes = Encoding.UTF8.GetBytes(desafio);
        var encrypted = new byte[512];
        // The challenge is sent as UTF-8 bytes, and the native call may use at most the 512-byte
        // output buffer allocated above.
        if (fEncodeBuffer(desafioBytes, desafioBytes.Length, encrypted, out var encryptedLength, _key) != 1)
        {
            throw new InvalidOperationException("Nao foi possivel criptografar o desafio da sessao WebTA.");
        }

        // Only the first encryptedLength bytes are ciphertext, so the rest of the 512-byte buffer
        // is dropped before it is Base64-encoded.
        var encryptedTrimmed = new byte[encryptedLength];
        Buffer.BlockCopy(encrypted, 0, encryptedTrimmed, 0, encryptedLength);
        await EnableSessionAsync(_sessionControl, encryptedTrimmed);
    }

    public async Task<IReadOnlyList<BradescoWebTaReturnFile>> DownloadReturnFilesAsync()
    {
        var files = new List<BradescoWebTaReturnFile>();
        while (true)
        {
            // Each outer pass asks for file number 0 at offset 0; a reply without a file name or
            // without content ends the download.
            var block = await GetReturnBlockAsync(_sessionControl, 0, 0, _blockSize);
            if (string.IsNullOrWhiteSpace(block.FileName) || block.Content == null || block.Content.Length == 0)
            {
                break;
            }

            using var output = new MemoryStream();
            output.Write(block.Content, 0, block.Content.Length);
            // Offset counts the bytes received so far. With total 20000 and block 8192, the
            // offsets go 8192, 16384, 20000, so two follow-up requests are made after the first
            // block.
            var offset = block.BytesRead;
            while (offset < block.TotalBytes)
            {
                // Follow-up requests use the file number that the server returned, not the 0 used
                // to open the file.
                block = await GetReturnBlockAsync(_sessionControl, block.FileNumber, offset, _blockSize);
                if (block.Content == null || block.Content.Length == 0)
                {
                    // An empty block before the reported total means the file is incomplete. It
                    // is not stored; files already read in full are still handed back.
                    if (files.Count > 0) return files;
                    throw new InvalidOperationException("Bloco vazio recebido antes do fim do arquivo de retorno do WebTA.");
                }

                output.Write(block.Content, 0, block.Content.Length);
                offset += block.BytesRead;
            }

            // The stored name comes from the last block read, which for a single-block file is the
            // first reply.
            files.Add(new BradescoWebTaReturnFile(block.FileName, output.ToArray()));
        }

        return files;
    }

    public async Task UploadRemittanceAsync(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        var content = await File.ReadAllBytesAsync(filePath);
        // The reply to this restart query is not read; the upload below always starts from offset
        // 0.
        await CallAsync("obterReinicioTxArquivoRemessa",
        [
            new XElement("CTRL", _sessionControl),
            new XElement("nomeArquivo", fileName)
        ]);

        // The whole file is read into memory and sent as one Base64 block, numbered 1 and flagged
        // as the last.
        var response = await CallAsync("transmitirBlocoArquivoRemessa",
        [
            new XElement("CTRL", _sessionControl),
            new XElement("nomeArquivo", fileName),
            new XElement("blocoDados", Convert.ToBase64String(content)),
            new XElement("offSet", 0),
            new XElement("numeroBloco", 1),
            new XElement("flagUltimoBloco", true)
        ]);

        // A missing or non-numeric situacaoArquivo parses as 0, so it is rejected like any other
        // status besides 101.
        var status = ParseInt(response, "situacaoArquivo");
        if (status != 101)
        {
            throw new InvalidOperationException($"Bradesco WebTA rejeitou a remessa {fileName}. Situacao: {status}.");
        }
    }

    private async Task<string> CreateSessionAsync(string clientId)
    {
        var response = await CallAsync("criarSessao", [new XElement("idClienteTransAutom", clientId)]);
        _sessionControl = ParseString(response, "CTRL");
        var desafio = ParseString(response, "desafio");
        // Both the control token and the challenge must be present; an empty value from either
        // field means the reply is not used.
        if (string.IsNullOrWhiteSpace(_sessionControl) || string.IsNullOrWhiteSpace(desafio))
        {
            throw new InvalidOperationException("Sessao WebTA retornou dados incompletos.");
        }

        return desafio;
    }

    private Task EnableSessionAsync(string control, byte[] desafioCriptografado)
    {
        return CallAsync("habilitarSessao",
        [
            new XElement("CTRL", control),
            new XElement("desafioCripto", Convert.ToBase64String(desafioCriptografado))
        ]);
    }

    private async Task<BradescoWebTaReturnBlock> GetReturnBlockAsync(string control, int numeroArquivo, long offset, int tamanhoBloco)
    {
        var response = await CallAsync("obterBlocoRetornoEx",
        [
            new XElement("CTRL", control),
            new XElement("numeroArquivo", numeroArquivo),
            new XElement("offSet", offset),
            new XElement("tamanhoBloco", tamanhoBloco)
        ]);

        return new BradescoWebTaReturnBlock
        {
            FileName = ParseString(response, "nomeLogicoArquivo"),
            FileNumber = ParseInt(response, "numeroArquivo"),
            TotalBytes = ParseLong(response, "quantidadeBytesArquivo"),
            BytesRead = ParseLong(response, "quantidadeBytesLidos"),
            Content = ParseBase64(response, "conteudo")
        };
    }

    /// <summary>
    /// Builds a SOAP 1.1 envelope with the action as the body element and also as the SOAPAction
    /// header, then posts it as UTF-8 text/xml. Any non-success HTTP status throws with the raw
    /// reply body in the message.
    /// </summary>
    private async Task<XElement> CallAsync(string action, params XElement[] elements)
    {
        var soapenv = XNamespace.Get("http://schemas.xmlsoap.org/soap/envelope/");
        var ns = XNamespace.Get("http://webservices.clientepj.webta.bradesco.com.br");
        var body = new XElement(ns + action, elements);
        var envelope = new XDocument(
            new XElement(soapenv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", soapenv),
                new XAttribute(XNamespace.Xmlns + "web", ns),
                new XElement(soapenv + "Body", body)));

        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        request.Headers.Add("SOAPAction", action);
        request.Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
        using var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"WebTA HTTP {(int)response.StatusCode}: {raw}");
        }

        var document = XDocument.Parse(raw);
        var responseBody = document.Descendants(soapenv + "Body").FirstOrDefault();
        if (responseBody == null)
        {
            throw new InvalidOperationException("Resposta SOAP do WebTA sem body.");
        }

        // Prefers the first element whose name ends in "Return", then the first child of Body, and
        // finally an empty element, so callers always get a non-null element and the Parse helpers
        // return their defaults.
        return responseBody.Descendants().FirstOrDefault(node => node.Name.LocalName.EndsWith("Return", StringComparison.Ordinal))
               ?? responseBody.Elements().FirstOrDefault()
               ?? new XElement(action);
    }

    public void Dispose()
    {
        try
        {
            // The session is closed only if a control token was obtained; any error while closing
            // is ignored so the HTTP client is still disposed.
            if (!string.IsNullOrWhiteSpace(_sessionControl))
            {
                CallAsync("encerrarSessao", [new XElement("CTRL", _sessionControl)]).GetAwaiter().GetResult();
            }
        }
        catch
        {
        }

        _httpClient.Dispose();
    }

    private static string ParseString(XElement element, string localName)
    {
        // Matches on local name at any depth, ignoring namespaces, and takes the first match; a
        // missing element or a null element gives an empty string.
        return element?.Descendants().FirstOrDefault(node => node.Name.LocalName == localName)?.Value ?? string.Empty;
    }

    private static int ParseInt(XElement element, string localName)
    {
        // Missing or unparsable values give 0, which callers treat as a real value, for example
        // file number 0 or zero bytes.
        return int.TryParse(ParseString(element, localName), out var value) ? value : 0;
    }

    private static long ParseLong(XElement element, string localName)
    {
        return long.TryParse(ParseString(element, localName), out var value) ? value : 0;
    }

    private static byte[] ParseBase64(XElement element, string localName)
    {
        var value = ParseString(element, localName);
        // Blank content gives an empty array, which DownloadReturnFilesAsync reads as the end of
        // the data; malformed Base64 makes Convert.FromBase64String throw FormatException.
        return string.IsNullOrWhiteSpace(value) ? Array.Empty<byte>() : Convert.FromBase64String(value);
    }
}

internal sealed class BradescoWebTaReturnFile
{
    public BradescoWebTaReturnFile(string fileName, byte[] content)
    {
        FileName = fileName;
        Content = content;
    }

    public string FileName { get; }
    public byte[] Content { get; }
}

/// <summary>
/// Holds the fields of one download reply. BytesRead is what this block carries and TotalBytes is
/// the size of the whole file, which drives the inner download loop.
/// </summary>
internal sealed class BradescoWebTaReturnBlock
{
    public string FileName { get; set; }
    public int FileNumber { get; set; }
    public long TotalBytes { get; set; }
    public long BytesRead { get; set; }
    public byte[] Content { get; set; }
}
