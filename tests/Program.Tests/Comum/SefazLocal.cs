/*
 * Opens a TCP listener on a free loopback port and takes one connection on a background thread. It
 * parses the request line and headers by hand, reads up to Content-Length body bytes, and records
 * the path, Content-Type and body. It then replies with the fixed text as a 200 SOAP response and
 * closes the connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Program.Tests;

/// <summary>
/// A one-answer HTTP endpoint on 127.0.0.1 for the tests: it keeps the request the library sends
/// and answers it with the text given, from a thread of its own.
/// </summary>
internal sealed class SefazLocal : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint to build
    /// Base.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Thread _atendimento;
    private readonly string _resposta;

    public string Base { get; }
    public string? Caminho { get; private set; }
    public string? ContentType { get; private set; }
    public string? Corpo { get; private set; }

    public SefazLocal(string resposta)
    {
        _resposta = resposta;
        _listener.Start();
        Base = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
        _atendimento = new Thread(Atender) { IsBackground = true };
        _atendimento.Start();
    }

    private void Atender()
    {
        try
        {
            using var cliente = _listener.AcceptTcpClient();
            var rede = cliente.GetStream();
            var cabecalho = new StringBuilder();
            // Reads one byte at a time until the blank line, so no body byte is taken in with the
            // headers. Each byte becomes one char, which holds for ASCII headers.
            while (!cabecalho.ToString().EndsWith("\r\n\r\n"))
            {
                int b = rede.ReadByte();
                if (b < 0) return;
                cabecalho.Append((char)b);
            }

            var linhas = cabecalho.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Caminho = linhas[0].Split(' ')[1];
            int tamanho = 0;
            foreach (var linha in linhas.Skip(1))
            {
                int doisPontos = linha.IndexOf(':');
                string nome = linha.Substring(0, doisPontos).Trim();
                string valor = linha.Substring(doisPontos + 1).Trim();
                if (nome.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) ContentType = valor;
                // A request without Content-Length, such as a chunked one, leaves the recorded
                // body empty.
                if (nome.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) tamanho = int.Parse(valor);
            }

            var corpo = new byte[tamanho];
            for (int lido = 0; lido < tamanho;)
            {
                int n = rede.Read(corpo, lido, tamanho - lido);
                if (n <= 0) break;
                lido += n;
            }
            Corpo = Encoding.UTF8.GetString(corpo);

            var bytes = Encoding.UTF8.GetBytes(_resposta);
            var inicio = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/soap+xml; charset=utf-8\r\n" +
                                                 "Content-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            rede.Write(inicio, 0, inicio.Length);
            rede.Write(bytes, 0, bytes.Length);
            rede.Flush();
        }
        catch (SocketException)
        {
            // The listener was stopped before a request came.
        }
    }

    public void Dispose()
    {
        // Stopping the listener makes an accept that is still waiting throw the SocketException
        // that ends the thread quietly.
        _listener.Stop();
    }
}
