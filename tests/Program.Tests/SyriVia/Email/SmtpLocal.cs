/*
 * A minimal SMTP server for tests. The constructor binds a loopback port picked by the OS and
 * starts a background thread that accepts one connection at a time and runs Sessao on it. Sessao
 * answers by the first four letters of each line and tracks the sender and recipients per MAIL
 * transaction. At DATA it stores a Mensagem, with the body extracted by Corpo, under the same lock
 * the Mensagens getter copies under. Dispose stops the listener, which ends the accept loop.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Program.Tests.SyriVia.Email;

/// <summary>
/// An SMTP server on 127.0.0.1 for the tests, answering from a thread of its own: it keeps the
/// envelope and the decoded body of every message it takes, and refuses the sender given
/// (550 sender blocked) at MAIL FROM.
/// </summary>
internal sealed class SmtpLocal : IDisposable
{
    internal sealed record Mensagem(string Remetente, IReadOnlyList<string> Destinatarios, string Corpo);

    /// <summary>
    /// Port 0 lets the OS choose a free port, which is read back into Porta after Start.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Thread _atendimento;
    private readonly string? _remetenteRecusado;
    private readonly List<Mensagem> _mensagens = new List<Mensagem>();

    public int Porta { get; }

    public IReadOnlyList<Mensagem> Mensagens
    {
        // Returns a snapshot, so callers can enumerate it while the server thread keeps adding.
        get { lock (_mensagens) return _mensagens.ToList(); }
    }

    public SmtpLocal(string? remetenteRecusado = null)
    {
        _remetenteRecusado = remetenteRecusado;
        _listener.Start();
        Porta = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // A background thread does not keep the test process alive.
        _atendimento = new Thread(Atender) { IsBackground = true };
        _atendimento.Start();
    }

    private void Atender()
    {
        while (true)
        {
            TcpClient cliente;
            try { cliente = _listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }

            using (cliente)
            {
                try { Sessao(cliente.GetStream()); }
                catch (IOException) { }
            }
        }
    }

    private void Sessao(NetworkStream rede)
    {
        var leitor = new StreamReader(rede, Encoding.ASCII);
        var escritor = new StreamWriter(rede, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        escritor.WriteLine("220 127.0.0.1 SMTP");
        string remetente = string.Empty;
        var destinatarios = new List<string>();

        for (string? linha; (linha = leitor.ReadLine()) != null;)
        {
            // Lines shorter than four characters are compared whole, so Substring cannot run past
            // the end; commands are upper-cased first, and any command not listed, such as RSET,
            // gets 250.
            switch (linha.Length < 4 ? linha.ToUpperInvariant() : linha.Substring(0, 4).ToUpperInvariant())
            {
                case "EHLO":
                case "HELO":
                    escritor.WriteLine("250 127.0.0.1");
                    break;
                case "MAIL":
                    // A new MAIL starts a new transaction, so earlier recipients are dropped; the
                    // sender is recorded even when it is refused.
                    remetente = Endereco(linha);
                    destinatarios.Clear();
                    escritor.WriteLine(string.Equals(remetente, _remetenteRecusado, StringComparison.OrdinalIgnoreCase)
                        ? "550 5.7.1 Sender address blocked"
                        : "250 OK");
                    break;
                case "RCPT":
                    destinatarios.Add(Endereco(linha));
                    escritor.WriteLine("250 OK");
                    break;
                case "DATA":
                    escritor.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    var dados = new StringBuilder();
                    for (string? l; (l = leitor.ReadLine()) != null && l != ".";)
                        dados.Append(l.StartsWith("..") ? l.Substring(1) : l).Append("\r\n");
                    // Recipients are copied because the same list is cleared and reused by the
                    // next transaction.
                    lock (_mensagens) _mensagens.Add(new Mensagem(remetente, destinatarios.ToList(), Corpo(dados.ToString())));
                    escritor.WriteLine("250 OK");
                    break;
                case "QUIT":
                    escritor.WriteLine("221 Bye");
                    return;
                default:
                    escritor.WriteLine("250 OK");
                    break;
            }
        }
    }

    private static string Endereco(string linha)
    {
        int inicio = linha.IndexOf('<');
        // Takes the text between the first < and the first >, so a MAIL FROM line with an address
        // in angle brackets yields the bare address.
        return linha.Substring(inicio + 1, linha.IndexOf('>') - inicio - 1);
    }

    /// <summary>The body after the headers, decoded when it came as base64 (Mono's choice for a UTF-8 body).</summary>
    private static string Corpo(string dados)
    {
        // The headers end at the first blank line; everything after it is the body.
        int fim = dados.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string cabecalhos = dados.Substring(0, fim);
        string corpo = dados.Substring(fim + 4);
        // Base64 bodies are wrapped into lines, so the CRLFs are removed before decoding; the
        // header check ignores case and matches anywhere in the headers.
        return cabecalhos.IndexOf("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase) >= 0
            ? Encoding.UTF8.GetString(Convert.FromBase64String(corpo.Replace("\r\n", string.Empty)))
            : corpo;
    }

    public void Dispose()
    {
        _listener.Stop();
        // A bounded wait, so a stuck session cannot hang disposal.
        _atendimento.Join(TimeSpan.FromSeconds(5));
    }
}
