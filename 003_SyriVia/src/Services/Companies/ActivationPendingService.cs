/*
 * Tracks a company's activation pendency, a record that holds a sale apart from normal billing
 * while a state registration or another negotiation is outstanding, along with a log of events
 * about it. Reads go through one shared SELECT that joins company and person data and derives
 * first-installment and plan columns. Query maps those rows onto ActivationPending by turning a
 * DataTable into JSON and back. Writes go through Execute. Both helpers open a scope from
 * BeginSharedSerializableTransactionScope and complete it only after the command succeeds, so a
 * failing command leaves it uncompleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SyriVia.Services.Payments;
using static SyriVia.Connection;
using static SyriVia.Services.Payments.SaleReceivableCalendar;

namespace SyriVia.Services.Companies
{
/// <summary>
/// One pendency row from SelectSql, including the joined company and person columns and the derived
/// columns; Query fills properties by matching column names.
/// </summary>
public sealed class ActivationPending
{
  public long PendenciaID { get; set; }
  public int EmpresaID { get; set; }
  public long PessoaID { get; set; }
  public int Motivo { get; set; }
  public string? Descricao { get; set; }
  public int Situacao { get; set; }
  public DateTime Inicio { get; set; }
  public DateTime? ResolvidaEm { get; set; }
  public DateTime? ProximoContato { get; set; }
  public decimal ValorMensal { get; set; }
  public DateTime? PrimeiroVencimento { get; set; }
  public string? IECadastrada { get; set; }
  public string? IEIdentificada { get; set; }
  public DateTime? DetectadaEm { get; set; }
  public DateTime? ConsultaEm { get; set; }
  public string? ConsultaErro { get; set; }
  public string? Impedimento { get; set; }
  public DateTime? ClienteCienteEm { get; set; }
  public string? RazaoSocial { get; set; }
  public string? CNPJ { get; set; }
  public string? UF { get; set; }
  public string? Vendedor { get; set; }
  public string? EmailContato { get; set; }
  public Guid EmpresaGUID { get; set; }
  public Guid PessoaGUID { get; set; }
  public bool PrimeiraParcelaPaga { get; set; }
  public decimal PrimeiraParcelaValor { get; set; }
  public string? Planos { get; set; }

  /// <summary>
  /// Whole days from Inicio to ResolvidaEm, or to the receivable calendar's today while unresolved,
  /// never below zero; for example, Inicio on the 1st and ResolvidaEm on the 15th of the same month
  /// give 14.
  /// </summary>
  public int DiasEspera => Math.Max(0, ((ResolvidaEm ?? ReceivableCalendar.Today).Date - Inicio.Date).Days);
  /// <summary>
  /// Only Motivo 1 reads as the state-registration reason; 2 and any other value read as the
  /// negotiation text.
  /// </summary>
  public string MotivoDescricao => Motivo == 1 ? "Aguardando inscrição estadual" : "Outra pendência/negociação";
  /// <summary>
  /// Closed states (1 resolved, 2 cancelled) take precedence; for an open pendency, an Impedimento
  /// outranks a detected registration, which outranks the plain pending text.
  /// </summary>
  public string SituacaoDescricao
  {
    get
    {
      if (Situacao == 1) return "Resolvida";
      if (Situacao == 2) return "Cancelada";
      if (!string.IsNullOrEmpty(Impedimento)) return "Regularização financeira pendente";
      if (DetectadaEm.HasValue) return "IE identificada — aguardando configuração";
      return "Pendência de ativação";
    }
  }
}

/// <summary>
/// One row of a pendency's event log, as returned by History.
/// </summary>
public sealed class ActivationPendingEvent
{
  public long EventoID { get; set; }
  public long PendenciaID { get; set; }
  public string? Tipo { get; set; }
  public string? Texto { get; set; }
  public int CadastroID { get; set; }
  public DateTime DataCadastro { get; set; }
  public bool Notificar { get; set; }
  public DateTime? EnviadoEm { get; set; }
  public DateTime? DescartadoEm { get; set; }
  public string? Erro { get; set; }
  public string? Dados { get; set; }
}

public sealed class ActivationPendingService
{
  public const string InternalRecipients = "comercial@vendas.example;financeiro@vendas.example;suporte@vendas.example";
  public const string CustomerMessage = "Inscrição estadual cadastrada! Entre em contato com nossa equipe para concluir a regularização, conferir as configurações necessárias para emitir suas notas e alinhar os próximos pagamentos.";
  /// <summary>
  /// Appended unencoded at the end of every BuildEmailBlock result.
  /// </summary>
  public const string CommercialRule = "A primeira parcela será cobrada normalmente. As próximas mensalidades ficam zeradas até a resolução, sem cobrança retroativa. Após a resolução, o vencimento será recalculado pelas faixas atuais e a cobrança retomará no mês seguinte.";
  /// <summary>
  /// Callers append a WHERE clause, so the text ends with a space. PrimeiraParcelaPaga is 1 when a
  /// settled, active 'Compra do Sistema' receivable under EmpresaID 1 exists for the person.
  /// PrimeiraParcelaValor takes the value of the lowest-id such receivable whether paid or not, or
  /// 0 if none exists. Planos concatenates plan descriptions as ", x, y", and STUFF removes the
  /// leading two characters.
  /// </summary>
  internal const string SelectSql = @"SELECT p.*,e.RazaoSocial,e.CNPJ,e.UF,e.Vendedor,e.EmailContato,e.GUID EmpresaGUID,ps.GUID PessoaGUID,
CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' AND c.Quitado=1 AND c.Status=1) THEN 1 ELSE 0 END AS bit) PrimeiraParcelaPaga,
ISNULL((SELECT TOP(1) Valor FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' ORDER BY ContaReceberID),0) PrimeiraParcelaValor,
STUFF((SELECT N', '+ep.DescricaoPlano FROM dbo.EmpresasPlanos ep WHERE ep.EmpresaID=p.EmpresaID FOR XML PATH(''),TYPE).value('.','nvarchar(max)'),1,2,N'') Planos
FROM dbo.EmpresasPendenciasAtivacao p JOIN dbo.Empresas e ON e.EmpresaID=p.EmpresaID JOIN dbo.Pessoas ps ON ps.PessoaID=p.PessoaID ";
  /// <summary>
  /// Loads the whole result into a DataTable, then serializes it to JSON and deserializes it as
  /// List&lt;T&gt;, so column names must match T's property names; a null deserialization result
  /// becomes an empty list.
  /// </summary>
  internal static List<T> Query<T>(string sql, params (string, object?)[] values)
  {
    using var scope = BeginSharedSerializableTransactionScope();
    using var cmd = AnnualReceivablesService.Command(sql, values);
    using var r = cmd.ExecuteReader();
    var tabela = new DataTable();
    tabela.Load(r);
    var resultado = JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(tabela)) ?? new();
    scope.Complete();
    return resultado;
  }
  /// <summary>
  /// Returns ExecuteNonQuery's affected-row count; the scope completes only if the command does not
  /// throw.
  /// </summary>
  internal static int Execute(string sql, params (string, object?)[] values)
  {
    using var scope = BeginSharedSerializableTransactionScope();
    using var cmd = AnnualReceivablesService.Command(sql, values);
    var resultado = cmd.ExecuteNonQuery();
    scope.Complete();
    return resultado;
  }
  /// <summary>
  /// Removes whitespace, dots, hyphens and slashes, then uppercases; "12.345-6/7" becomes
  /// "1234567", and null becomes an empty string.
  /// </summary>
  public static string NormalizeIE(string? value) => Regex.Replace(value ?? "", @"[\s.\-/]", "").ToUpperInvariant();
  /// <summary>
  /// After normalization the value must be an optional leading P followed by 2 to 14 digits, and
  /// not all zeros: "P000" trims to empty and fails, while "00120" trims to "12" and passes.
  /// </summary>
  public static bool HasIE(string? value) { var normalized = NormalizeIE(value); return Regex.IsMatch(normalized, @"^P?[0-9]{2,14}$") && normalized.TrimStart('P').Trim('0').Length > 0; }
  /// <summary>
  /// Due date in the month after the resolution, on the day LegacyRecurringDueDay picks for the
  /// resolution date. Starting from the first of the month lets AddMonths roll cleanly, so a
  /// December resolution gives January of the next year.
  /// </summary>
  public static DateTime FirstDueDate(DateTime resolution)
  {
    var reference = new DateTime(resolution.Year, resolution.Month, 1).AddMonths(1);
    var day = LegacyRecurringDueDay(resolution);
    return ReceivableCalendar.DueDate(reference.Year, reference.Month, day);
  }
  /// <summary>
  /// Returns the company's first pendency row, or null when there is none.
  /// </summary>
  public ActivationPending? Get(int company)
      => Query<ActivationPending>(SelectSql + " WHERE p.EmpresaID=@id", ("@id", company)).FirstOrDefault();
  /// <summary>
  /// Events from every pendency row of the company, newest EventoID first.
  /// </summary>
  public List<ActivationPendingEvent> History(int company)
    => Query<ActivationPendingEvent>(@"SELECT v.* FROM dbo.EmpresasPendenciasAtivacaoEventos v JOIN dbo.EmpresasPendenciasAtivacao p ON p.PendenciaID=v.PendenciaID WHERE p.EmpresaID=@id ORDER BY v.EventoID DESC", ("@id", company));
  /// <summary>
  /// Drops non-positive and repeated ids and returns an empty map without querying when none
  /// remain; the ids are ints, so they are written straight into the IN list. ToDictionary throws
  /// if one company has two pendency rows.
  /// </summary>
  public Dictionary<int, ActivationPending> ReadMany(IEnumerable<int> companies)
  {
    var ids = companies.Where(x => x > 0).Distinct().ToArray();
    return ids.Length == 0 ? new()
      : Query<ActivationPending>(SelectSql + " WHERE p.EmpresaID IN (" + string.Join(",", ids) + ")").ToDictionary(x => x.EmpresaID);
  }
  /// <summary>
  /// Reason must be 1 or 2, and the description may have at most 2000 characters and is required
  /// for reason 2; the checks run before anything is written.
  /// </summary>
  public void Create(int company, long person, int reason, string? description, decimal value, int user)
  {
    if (reason != 1 && reason != 2) throw new InvalidOperationException("Selecione o motivo da pendência.");
    if ((description ?? "").Length > 2000 || (reason == 2 && string.IsNullOrWhiteSpace(description))) throw new InvalidOperationException("Descreva a negociação em até 2000 caracteres.");
    // SCOPE_IDENTITY links the 'Criada' event only if it runs right after the pendency insert. The
    // two notifying events ('NovaVenda', first attempt 10 minutes from now in UTC, and
    // 'CondicaoContratada') find the pendency by EmpresaID instead.
    Execute(@"INSERT dbo.EmpresasPendenciasAtivacao(EmpresaID,PessoaID,Motivo,Descricao,ValorMensal,CadastroID)
VALUES(@empresa,@pessoa,@motivo,@descricao,@valor,@usuario);
INSERT dbo.EmpresasPendenciasAtivacaoEventos(PendenciaID,Tipo,Texto,CadastroID)
VALUES(SCOPE_IDENTITY(),N'Criada',N'Venda cadastrada com pendência de ativação.',@usuario);
INSERT dbo.EmpresasPendenciasAtivacaoEventos(PendenciaID,Tipo,Texto,CadastroID,Notificar,ProximaTentativa)
SELECT PendenciaID,N'NovaVenda',N'Nova venda com pendência de ativação.',@usuario,1,DATEADD(minute,10,SYSUTCDATETIME()) FROM dbo.EmpresasPendenciasAtivacao WHERE EmpresaID=@empresa;
INSERT dbo.EmpresasPendenciasAtivacaoEventos(PendenciaID,Tipo,Texto,CadastroID,Notificar)
SELECT PendenciaID,N'CondicaoContratada',N'Comunicação da condição contratada ao cliente.',@usuario,1 FROM dbo.EmpresasPendenciasAtivacao WHERE EmpresaID=@empresa;",
        ("@empresa", company), ("@pessoa", person), ("@motivo", reason), ("@descricao", description?.Trim() ?? ""), ("@valor", value), ("@usuario", user));
  }
  public ActivationPending Resolve(int company, string? observation, int user)
  {
    Execute("EXEC dbo.up_ResolverPendenciaAtivacao @EmpresaID=@id,@UsuarioID=@user,@Observacao=@text,@PorIE=0", ("@id", company), ("@user", user), ("@text", observation));
    return Get(company);
  }
  /// <summary>
  /// Logs a contact note and sets ProximoContato (null clears it) on an open pendency; with reject,
  /// it also drops a detected registration. All checks and writes run inside one scope that is
  /// locked before Get, so nothing commits unless every check passes and Complete is reached.
  /// </summary>
  public void FollowUp(int company, string? text, DateTime? next, int user, bool reject)
  {
    if (string.IsNullOrWhiteSpace(text) || text!.Length > 2000) throw new InvalidOperationException("Informe uma observação de até 2000 caracteres.");
    using var scope = BeginSharedSerializableTransactionScope();
    AnnualReceivablesService.LockCurrentTransaction();
    var pending = Get(company) ?? throw new InvalidOperationException("Pendência não encontrada.");
    if (pending.Situacao != 0) throw new InvalidOperationException("A pendência já foi encerrada.");
    // Rejection is allowed only for reason 1 when a detection exists and the stored IECadastrada
    // is still not a valid registration under HasIE.
    if (reject && (pending.Motivo != 1 || pending.DetectadaEm is null || HasIE(pending.IECadastrada))) throw new InvalidOperationException("Não existe detecção pendente que possa ser rejeitada.");
    Execute("UPDATE dbo.EmpresasPendenciasAtivacao SET ProximoContato=@next WHERE PendenciaID=@id;\nINSERT dbo.EmpresasPendenciasAtivacaoEventos(PendenciaID,Tipo,Texto,CadastroID) VALUES(@id,@type,@text,@user);",
        ("@next", next), ("@id", pending.PendenciaID), ("@type", reject ? "DeteccaoRejeitada" : "Contato"), ("@text", text.Trim()), ("@user", user));
    // Clears the detection columns and stamps DescartadoEm on 'IEIdentificada' events that are not
    // yet sent or discarded.
    if (reject)
      Execute(@"UPDATE dbo.EmpresasPendenciasAtivacao SET IEIdentificada=NULL,DetectadaEm=NULL,ConsultaFaixa=NULL WHERE PendenciaID=@id;
UPDATE dbo.EmpresasPendenciasAtivacaoEventos SET DescartadoEm=SYSDATETIME() WHERE PendenciaID=@id AND Tipo=N'IEIdentificada' AND EnviadoEm IS NULL AND DescartadoEm IS NULL;", ("@id", pending.PendenciaID));
    scope.Complete();
  }
  /// <summary>
  /// Records acknowledgment only once a registration is stored and none exists yet, so repeated
  /// calls change nothing.
  /// </summary>
  public void Acknowledge(int company, int user)
    => Execute("UPDATE dbo.EmpresasPendenciasAtivacao SET ClienteCienteEm=SYSDATETIME(),ClienteCientePor=@user WHERE EmpresaID=@id AND IECadastrada IS NOT NULL AND ClienteCienteEm IS NULL", ("@id", company), ("@user", user));
  /// <summary>
  /// Guard for financial operations: throws if the person has any pendency with Situacao 0.
  /// </summary>
  public static void EnsureNoPending(long person)
  {
    if (Query<ActivationPending>("SELECT * FROM dbo.EmpresasPendenciasAtivacao WHERE PessoaID=@p AND Situacao=0", ("@p", person)).Count > 0)
      throw new InvalidOperationException("A empresa possui pendência de ativação. Resolva a pendência antes desta operação financeira.");
  }
  /// <summary>
  /// Changes the monthly value only on an open pendency, and the commercial value only on linked
  /// receivables due today or later in the named time zone, leaving earlier ones as they are. The
  /// event is still written whenever the company has a pendency row.
  /// </summary>
  public void UpdateCommercialValue(int company, decimal value, int user)
  {
    Execute(@"UPDATE dbo.EmpresasPendenciasAtivacao SET ValorMensal=@value WHERE EmpresaID=@id AND Situacao=0;
UPDATE a SET ValorComercial=@value FROM dbo.ContasReceberPendenciasAtivacao a
JOIN dbo.EmpresasPendenciasAtivacao p ON p.PendenciaID=a.PendenciaID
JOIN dbo.ContasReceber c ON c.ContaReceberID=a.ContaReceberID
WHERE p.EmpresaID=@id AND p.Situacao=0 AND c.DataVencimento>=CONVERT(date,SYSDATETIMEOFFSET() AT TIME ZONE 'E. South America Standard Time');",
        ("@id", company), ("@value", value));
    Record(company, "ValorComercial", $"Mensalidade contratada atualizada para {value.ToString("C", CultureInfo.GetCultureInfo("pt-BR"))}. Suspensão preservada.", user);
  }
  /// <summary>
  /// Adds the event to every pendency row of the company. With notify set, it is skipped when an
  /// event of that type already exists, and UPDLOCK with HOLDLOCK keeps two concurrent callers from
  /// both passing that check.
  /// </summary>
  public void Record(int company, string type, string text, int user, bool notify = false)
    => Execute(@"INSERT dbo.EmpresasPendenciasAtivacaoEventos(PendenciaID,Tipo,Texto,CadastroID,Notificar)
SELECT p.PendenciaID,@type,@text,@user,@notify FROM dbo.EmpresasPendenciasAtivacao p WHERE EmpresaID=@id
AND (@notify=0 OR NOT EXISTS(SELECT 1 FROM dbo.EmpresasPendenciasAtivacaoEventos e WITH(UPDLOCK,HOLDLOCK) WHERE e.PendenciaID=p.PendenciaID AND e.Tipo=@type))",
        ("@id", company), ("@type", type), ("@text", text), ("@user", user), ("@notify", notify));
  /// <summary>
  /// Without a pendency row, a fixed "no" section is returned instead of the full block.
  /// </summary>
  public string EmailBlock(int company)
  {
    var p = Get(company);
    if (p == null) return "<h3>Pendência de ativação</h3><p>Empresa com pendência: não.</p>";
    return BuildEmailBlock(p);
  }
  /// <summary>
  /// Values taken from the row go through E, which formats with pt-BR and HTML-encodes; the fixed
  /// labels, the date, the day count and CommercialRule are inserted as they are.
  /// </summary>
  public static string BuildEmailBlock(ActivationPending p)
  {
    static string E(object? value) => System.Net.WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.GetCultureInfo("pt-BR")));
    return $"<h3>Pendência de ativação</h3><p>Empresa com pendência: {(p.Situacao == 0 ? "sim" : "não — encerrada")}.</p><p><strong>{E(p.MotivoDescricao)}</strong><br>{E(p.Descricao)}</p>" +
    $"<p>Situação: {E(p.SituacaoDescricao)}<br>Vendedor: {E(p.Vendedor)}<br>Início: {p.Inicio:dd/MM/yyyy} — {p.DiasEspera} dias<br>Primeira parcela: {E(p.PrimeiraParcelaValor.ToString("C", CultureInfo.GetCultureInfo("pt-BR")))} ({(p.PrimeiraParcelaPaga ? "paga" : "não paga")})<br>Mensalidade contratada (referência): {E(p.ValorMensal.ToString("C", CultureInfo.GetCultureInfo("pt-BR")))}</p><p>{CommercialRule}</p>";
  }
}
}
