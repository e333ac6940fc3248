/*
 * Sends the system's e-mails end to end against an in-process SMTP listener. The constructor makes
 * a throwaway folder and sets it as the current directory, and EscreverContas seeds it with
 * account records cloned from the shipped file. Each test then calls EnviarEmail.EnviarAsync and
 * checks two things: what the listener captured, and how the QuantidadeEnvio counters in the copy
 * moved. The monthly invoice text comes by reflection from an internal static method, and the last
 * test renders a backup notice directly. The current directory and environment variables are
 * process-wide, so the collection attribute keeps these tests from running in parallel with others
 * in the same collection.
 */
using System.IO;
using System.Net.Mail;
using System.Reflection;
using NFServicoABRASF;
using Newtonsoft.Json.Linq;
using SyriVia.Classes.Funcoes.Email;
using SyriVia.Services.Backups;
using Xunit;

namespace Program.Tests.SyriVia.Email;

/// <summary>
/// The system's e-mails formatted from the embedded templates and sent through EnviarEmail and
/// SharedSmtpDispatcher to a server on 127.0.0.1. Each test works on a copy of the shipped
/// account file, under System/FilesPrivate/Configuracoes of a folder of its own made the current
/// directory (where EnviarEmail looks first), so the shipped file is never written.
/// </summary>
[Collection("SyriVia settings")]
public class EnviarEmailTests : IDisposable
{
    /// <summary>
    /// Resolved from the test binary folder, not the current directory, so the directory change in
    /// the constructor does not affect it; the first test compares its bytes before and after to
    /// show that sends only touch the copy.
    /// </summary>
    private static readonly string ContasEnviadas = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FilesPrivate", "Configuracoes", "EmailEnviarEmail.js");

    /// <summary>
    /// Captured as a field initializer, before the constructor changes directory, so Dispose can
    /// restore it; xUnit builds a new instance per test, so each test gets its own capture and
    /// folder.
    /// </summary>
    private readonly string _diretorioAnterior = Directory.GetCurrentDirectory();
    /// <summary>
    /// The N format gives 32 hex digits with no hyphens, so each instance gets a folder name of its
    /// own.
    /// </summary>
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "emails-" + Guid.NewGuid().ToString("N"));
    private readonly string _contas;

    public EnviarEmailTests()
    {
        // Mirrors the relative layout that EnviarEmail probes from the current directory; the
        // directory chain must exist before EscreverContas writes the file.
        _contas = Path.Combine(_pasta, "System", "FilesPrivate", "Configuracoes", "EmailEnviarEmail.js");
        Directory.CreateDirectory(Path.GetDirectoryName(_contas)!);
        Directory.SetCurrentDirectory(_pasta);
    }

    public void Dispose()
    {
        // Restoring first moves the process out of the folder that the recursive Delete then
        // removes.
        Directory.SetCurrentDirectory(_diretorioAnterior);
        Directory.Delete(_pasta, true);
    }

    /// <summary>One account a sender, each a copy of the shipped account on the listener's port.</summary>
    private void EscreverContas(int porta, params string[] remetentes)
    {
        // Only the first shipped record is used as the template; its other fields are kept as they
        // are.
        var enviada = (JObject)JArray.Parse(File.ReadAllText(ContasEnviadas))[0];
        var contas = new JArray();
        for (int i = 0; i < remetentes.Length; i++)
        {
            // DeepClone gives each account its own object, so setting Ordem, Porta and
            // EmailRemetente on one leaves the others unchanged.
            var conta = (JObject)enviada.DeepClone();
            // Ordem follows the position in remetentes, 1-based: with two senders the first gets 1
            // and the second gets 2.
            conta["Ordem"] = i + 1;
            conta["Porta"] = porta;
            conta["EmailRemetente"] = remetentes[i];
            contas.Add(conta);
        }
        File.WriteAllText(_contas, contas.ToString());
    }

    /// <summary>
    /// Rewrites QuantidadeEnvio of the first quantidades.Length accounts in array order and leaves
    /// the rest untouched; it reads the file fresh, so it builds on the counts EnviarEmail saved.
    /// </summary>
    private void DefinirEnvios(params int[] quantidades)
    {
        var contas = JArray.Parse(File.ReadAllText(_contas));
        for (int i = 0; i < quantidades.Length; i++) contas[i]["QuantidadeEnvio"] = quantidades[i];
        File.WriteAllText(_contas, contas.ToString());
    }

    /// <summary>
    /// Reads the counters as EnviarEmail left them in the copy; an account without QuantidadeEnvio
    /// makes the int cast fail.
    /// </summary>
    private int[] Envios() => JArray.Parse(File.ReadAllText(_contas)).Select(c => (int)c["QuantidadeEnvio"]!).ToArray();

    /// <summary>006's AbrasfMonthlyPolicy.CreateInvoiceEmail (internal to the worker): subject and body.</summary>
    private static (string Assunto, string Corpo) EmailMensal(string urlNfse, string? urlBoleto, DateTime vencimento, string tomador, string documento)
    {
        // The policy type is internal, so it is looked up by name in the assembly of a public type
        // from the same library; the true argument makes GetType throw instead of returning null.
        var politica = typeof(AbrasfExecutionResult).Assembly.GetType("NFServicoABRASF.AbrasfMonthlyPolicy", true)!;
        // Non-public static method with six arguments, the last passed as false; Subject and Body
        // are read through reflection because the returned type is not visible here.
        object conteudo = politica.GetMethod("CreateInvoiceEmail", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object?[] { urlNfse, urlBoleto, vencimento, tomador, documento, false })!;
        return ((string)conteudo.GetType().GetProperty("Subject")!.GetValue(conteudo)!, (string)conteudo.GetType().GetProperty("Body")!.GetValue(conteudo)!);
    }

    [Fact]
    public async Task The_monthly_invoice_email_of_006_reaches_the_smtp_server_inside_the_standard_shell()
    {
        // Snapshot taken before anything runs, compared byte for byte at the end.
        byte[] enviadas = File.ReadAllBytes(ContasEnviadas);
        using var smtp = new SmtpLocal();
        EscreverContas(smtp.Porta, "noreply@mailer.example");
        // The document goes in as 14 bare digits; the asserts below expect it masked with dots, a
        // slash and a hyphen in the body.
        var (assunto, corpo) = EmailMensal("http://127.0.0.1:5000/nfse/7", "http://127.0.0.1:5000/boleto/7", new DateTime(2026, 2, 10), "TOMADOR TESTE LTDA", "11222333000181");

        // The final semicolon-separated list turns into extra recipients alongside the main one,
        // as the recipient assert shows.
        string resultado = await EnviarEmail.EnviarAsync("tomador@cliente.example", string.Empty, string.Empty, assunto, assunto, corpo,
            new List<Attachment>(), "financeiro@empresa.example;contato@empresa.example");

        // Success comes back as the string "true", not a bool; on a refusal the server's text is
        // returned instead, as the rotation test checks.
        Assert.Equal("true", resultado);
        var mensagem = Assert.Single(smtp.Mensagens);
        Assert.Equal("noreply@mailer.example", mensagem.Remetente);
        // The test does not depend on the order of the RCPT commands, so the recipients are sorted
        // before comparing.
        Assert.Equal(new[] { "contato@empresa.example", "financeiro@empresa.example", "tomador@cliente.example" }, mensagem.Destinatarios.OrderBy(d => d));
        Assert.StartsWith("<!DOCTYPE html>", mensagem.Corpo);
        Assert.Contains("<h1 style=\"font-size:20px;\">Boleto e Nota Fiscal de Serviço - SyncNFe</h1>", mensagem.Corpo);
        Assert.Contains("<td>TOMADOR TESTE LTDA</td>", mensagem.Corpo);
        Assert.Contains("<td>11.222.333/0001-81</td>", mensagem.Corpo);
        Assert.Contains("<tr style=\"\"><td>Vencimento</td><td>10/02/2026</td></tr>", mensagem.Corpo);
        Assert.Contains("<p style=\"\"><a href=\"http://127.0.0.1:5000/boleto/7\">", mensagem.Corpo);
        Assert.Contains("<a href=\"http://127.0.0.1:5000/nfse/7\">", mensagem.Corpo);
        // With a boleto link present, the invoice-only paragraph is still emitted but hidden; the
        // variant below flips which paragraph is visible.
        Assert.Contains("<p style=\"display:none;\">Segue a nota fiscal", mensagem.Corpo);
        Assert.Contains("<a href=\"http://127.0.0.1:5000/\">Acessar o sistema</a>", mensagem.Corpo);
        // One successful send adds one to that account's counter in the copy.
        Assert.Equal(new[] { 1 }, Envios());
        Assert.Equal(enviadas, File.ReadAllBytes(ContasEnviadas));

        // Without a boleto only the invoice is offered: the boleto link is hidden.
        var (assuntoSemBoleto, corpoSemBoleto) = EmailMensal("http://127.0.0.1:5000/nfse/8", null, new DateTime(2026, 2, 10), "TOMADOR TESTE LTDA", "11222333000181");
        // Only the formatted text of this variant is checked; nothing is sent for it.
        Assert.Equal("Nota Fiscal de Serviço - SyncNFe", assuntoSemBoleto);
        Assert.Contains("<p style=\"display:none;\"><a href=\"#\">Abrir o boleto</a></p>", corpoSemBoleto);
        Assert.Contains("<p style=\"\">Segue a nota fiscal", corpoSemBoleto);
    }

    [Fact]
    public async Task An_account_the_server_refuses_is_marked_used_up_and_the_next_account_sends()
    {
        // The listener answers 550 at MAIL FROM for this sender, which pushes EnviarEmail onto the
        // next account.
        using var smtp = new SmtpLocal(remetenteRecusado: "bloqueado@mailer.example");
        EscreverContas(smtp.Porta, "bloqueado@mailer.example", "noreply@mailer.example");

        Assert.Equal("true", await EnviarEmail.EnviarAsync("cliente@empresa.example", string.Empty, string.Empty, "Aviso", "Aviso", "<p>Primeiro</p>"));
        Assert.Equal("noreply@mailer.example", Assert.Single(smtp.Mensagens).Remetente);
        // The refused account jumps straight to 100 instead of being incremented, and the account
        // that sent goes to 1.
        Assert.Equal(new[] { 100, 1 }, Envios());

        // The send that brings the last account to 100 starts a new round: every count back to 0.
        DefinirEnvios(100, 99);
        // Worked case: the first account at 100 is skipped, the second sends and goes 99 + 1 =
        // 100, and the reset then gives 0 and 0.
        Assert.Equal("true", await EnviarEmail.EnviarAsync("cliente@empresa.example", string.Empty, string.Empty, "Aviso", "Aviso", "<p>Segundo</p>"));
        Assert.Equal(new[] { 0, 0 }, Envios());

        // With every account used up the first one is tried; as the last candidate its refusal
        // goes back to the caller and no count changes.
        DefinirEnvios(100, 100);
        string resultado = await EnviarEmail.EnviarAsync("cliente@empresa.example", string.Empty, string.Empty, "Aviso", "Aviso", "<p>Terceiro</p>");
        Assert.Contains("Sender address blocked", resultado);
        // Two messages come from the first and second sends; the third was refused at MAIL FROM,
        // before DATA.
        Assert.Equal(2, smtp.Mensagens.Count);
        Assert.Equal(new[] { 100, 100 }, Envios());
    }

    [Fact]
    public async Task In_homologation_only_the_test_addresses_receive_the_email()
    {
        using var smtp = new SmtpLocal();
        EscreverContas(smtp.Porta, "noreply@mailer.example");
        // Set only around the call and cleared in finally, so later tests in the collection run
        // outside homologation.
        Environment.SetEnvironmentVariable("SYRIVIA__Sistema__Homologacao", "true");
        try
        {
            Assert.Equal("true", await EnviarEmail.EnviarAsync("cliente@empresa.example", string.Empty, string.Empty, "Aviso", "Aviso", "<p>Corpo</p>", null, "oculto@empresa.example"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYRIVIA__Sistema__Homologacao", null);
        }

        // Both the main recipient and the extra address are replaced by exactly five numbered test
        // addresses, in order.
        Assert.Equal(Enumerable.Range(1, 5).Select(i => $"teste{i}@empresa.example"), Assert.Single(smtp.Mensagens).Destinatarios);
    }

    [Fact]
    public void A_backup_notice_is_formatted_with_its_values_in_brazilian_time()
    {
        // The constructor argument shows up as NF 62 in the text and as Model62 in the link path.
        var avisos = new BackupFiscalNotificationService(62);

        string html = avisos.Render("Conclusao", "A&B TELECOM LTDA", "11.222.333/0001-81",
            new DateTime(2026, 1, 31, 15, 0, 0), new DateTime(2026, 2, 1, 2, 30, 0), null, "http://127.0.0.1:5000/");

        // The company name is HTML-encoded, so its ampersand becomes &amp;.
        Assert.Contains("O backup NF 62 da empresa A&amp;B TELECOM LTDA está pronto para baixar.", html);
        Assert.Contains("<td>CNPJ</td><td>11.222.333/0001-81</td>", html);
        // Both times come out three hours earlier: 15:00 renders as 12:00, and 02:30 renders as
        // 23:30 of the previous day.
        Assert.Contains("<td>Referência</td><td>31/01/2026 12:00</td>", html);
        Assert.Contains("<td>Conclusão</td><td>31/01/2026 23:30</td>", html);
        Assert.Contains("<a href=\"http://127.0.0.1:5000/Settings/Model62/Backup\">", html);
        // An unknown notice kind throws ArgumentException, here with every other value null.
        Assert.Throws<ArgumentException>(() => avisos.Render("Outro", "A", "B", null, null, null, null));
    }
}
