using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// A one-answer HTTP endpoint on 127.0.0.1 for the tests: it keeps the request the library sends
/// and answers it with the text given.
/// </summary>
internal sealed class SefazLocal : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly Task _atendimento;

    public string Base { get; }
    public string? Caminho { get; private set; }
    public string? ContentType { get; private set; }
    public string? Corpo { get; private set; }

    public SefazLocal(string resposta)
    {
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Base = "http://127.0.0.1:" + porta;
        _listener.Prefixes.Add(Base + "/");
        _listener.Start();
        _atendimento = Task.Run(async () =>
        {
            var contexto = await _listener.GetContextAsync();
            Caminho = contexto.Request.Url!.AbsolutePath;
            ContentType = contexto.Request.ContentType;
            using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                Corpo = leitor.ReadToEnd();
            var bytes = Encoding.UTF8.GetBytes(resposta);
            contexto.Response.ContentType = "application/soap+xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        });
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
