/*
 * Builds and checks short-lived signed handoff tokens that carry a company id, its document and an
 * operator login, and matches those values against the legacy database. CreateHandoff joins the
 * fields with '|', base64-encodes them and appends an HMAC-SHA256 from Sign. ReadHandoff
 * recomputes that signature with the same secret, compares it, and then enforces a ten-second age
 * window. Resolve takes the same fields, finds the operator's active internal user, checks the
 * company's stored document and picks an active client user linked to the company.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace ValbeVo.LegacySupport;
public static class LegacySupportAccess
{
    public static string NormalizeDocument(string value)
    {
        // Upper-cases the input and strips dots, slashes, hyphens and whitespace, so
        // "ab.345.678/0001-95" becomes "AB345678000195". The result must be 12 letters or digits
        // followed by two digits, or the method throws.
        string text = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"[./\-\s]", "");
        if (!Regex.IsMatch(text, @"\A[A-Z0-9]{12}[0-9]{2}\z")) throw new InvalidOperationException("CNPJ da empresa inválido.");
        return text;
    }
    static SqlCommand Command(SqlConnection cn, string sql, params object[] parameters)
    {
        var cmd = new SqlCommand(sql, cn) { CommandTimeout = 15 };
        // Arguments arrive as alternating name/value pairs, and a null value is sent as DBNull.
        for (int i = 0; i < parameters.Length; i += 2) cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
        return cmd;
    }
    public static LegacySupportIdentity Resolve(SqlConnection cn, int companyId, string document, string operatorLogin, int? selectedUserId = null)
    {
        // The operator query treats EmpresaID 1 as the internal company, so only ids above 1 are
        // accepted as clients.
        if (companyId <= 1) throw new InvalidOperationException("Selecione uma empresa cliente válida.");
        document = NormalizeDocument(document);
        int operatorId;
        using (var cmd = Command(cn, "SELECT UserID FROM dbo.Users WHERE EmpresaID=1 AND Ativo=1\r\nAND LOWER(LTRIM(RTRIM(Login)))=LOWER(@login)", "@login", (operatorLogin ?? "").Trim()))
        using (var rd = cmd.ExecuteReader())
        {
            // The login match ignores surrounding spaces and case. Exactly one active internal
            // user must match, so a second row throws.
            if (!rd.Read()) throw new InvalidOperationException("O operador precisa de um usuário interno ativo no V1 com o mesmo login.");
            operatorId = rd.GetInt32(0);
            if (rd.Read()) throw new InvalidOperationException("Existe mais de um usuário interno com esse login no V1.");
        }
        using (var cmd = Command(cn, "SELECT CNPJ,Cencelada FROM dbo.Empresas WHERE EmpresaID=@id", "@id", companyId))
        using (var rd = cmd.ExecuteReader())
        {
            if (!rd.Read()) throw new InvalidOperationException("Empresa não encontrada no V1 Legado.");
            // The stored document is normalized the same way before comparing, so differences in
            // formatting alone never cause a mismatch.
            if (NormalizeDocument(Convert.ToString(rd[0])!) != document) throw new InvalidOperationException("O CNPJ do V1 diverge do cadastro selecionado.");
            if (Convert.ToBoolean(rd[1])) throw new InvalidOperationException("A empresa está cancelada no V1.");
        }
        // A null selectedUserId lets any linked user qualify. Users whose own EmpresaID is the
        // company sort before users linked through UsersEmpresas, and ties go to the lowest
        // UserID.
        using (var cmd = Command(cn, "SELECT TOP(1) u.UserID FROM dbo.Users u\r\nWHERE u.Ativo=1 AND u.EmpresaID<>1 AND (@user IS NULL OR u.UserID=@user)\r\nAND (u.EmpresaID=@company OR EXISTS(SELECT 1 FROM dbo.UsersEmpresas ue WHERE ue.UserID=u.UserID AND ue.EmpresaID=@company AND ue.Ativo=1))\r\nORDER BY CASE WHEN u.EmpresaID=@company THEN 0 ELSE 1 END,u.UserID", "@company", companyId, "@user", selectedUserId ?? (object)DBNull.Value))
        {
            var value = cmd.ExecuteScalar();
            if (value == null) throw new InvalidOperationException("Nenhum usuário ativo vinculado à empresa no V1.");
            return new LegacySupportIdentity { CompanyId = companyId, ClientUserId = Convert.ToInt32(value), OperatorId = operatorId };
        }
    }
    public static string CreateHandoff(int companyId, string document, string operatorLogin, string secret, DateTime nowUtc)
    {
        if (companyId <= 1 || string.IsNullOrWhiteSpace(operatorLogin)) throw new InvalidOperationException("Acesso inválido.");
        // The login is base64-encoded so that a '|' inside it cannot break the four-field split in
        // ReadHandoff. The timestamp is stored as UTC ticks.
        string payload = companyId.ToString(CultureInfo.InvariantCulture) + "|" + NormalizeDocument(document) + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(operatorLogin.Trim())) + "|" + nowUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        return encoded + "." + Sign(encoded, secret);
    }
    public static LegacySupportRequest ReadHandoff(string token, string secret, DateTime nowUtc)
    {
        // The 2048-character cap is applied before any decoding work is done.
        if (string.IsNullOrEmpty(token) || token.Length > 2048) throw new InvalidOperationException("Acesso inválido.");
        string[] parts = token.Split('.');
        if (parts.Length != 2) throw new InvalidOperationException("Acesso inválido.");
        byte[] expected = Convert.FromBase64String(Sign(parts[0], secret));
        byte[] actual;
        try { actual = Convert.FromBase64String(parts[1]); }
        catch (FormatException) { throw new InvalidOperationException("Acesso inválido."); }
        // A length mismatch makes difference nonzero from the start. The loop then visits every
        // expected byte without returning early, and missing actual bytes count as 0.
        int difference = actual.Length ^ expected.Length;
        for (int i = 0; i < expected.Length; i++) difference |= expected[i] ^ (i < actual.Length ? actual[i] : 0);
        if (difference != 0) throw new InvalidOperationException("Acesso inválido.");
        try
        {
            string[] payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Split('|');
            if (payload.Length != 4 || !int.TryParse(payload[0], out int companyId) || companyId <= 1 || !long.TryParse(payload[3], out long ticks)) throw new InvalidOperationException("Acesso inválido.");
            // Ticks outside DateTime's range throw ArgumentOutOfRangeException, which is reported
            // as invalid access.
            var issued = new DateTime(ticks, DateTimeKind.Utc);
            var now = nowUtc.ToUniversalTime();
            // A token issued after now, or more than 10 seconds before it, is rejected. For
            // example, a token issued at t and read at t+11s fails because t+10s < now.
            if (issued > now || issued.AddSeconds(10) < now) throw new InvalidOperationException("Acesso expirado. Entre novamente pelo Menu Sync.");
            return new LegacySupportRequest { CompanyId = companyId, Document = NormalizeDocument(payload[1]), OperatorLogin = Encoding.UTF8.GetString(Convert.FromBase64String(payload[2])) };
        }
        catch (FormatException) { throw new InvalidOperationException("Acesso inválido."); }
        catch (ArgumentOutOfRangeException) { throw new InvalidOperationException("Acesso inválido."); }
    }
    static string Sign(string payload, string secret)
    {
        if (string.IsNullOrWhiteSpace(secret)) throw new InvalidOperationException("Comunicação entre as versões não configurada.");
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The fixed prefix is hashed together with the payload, so the signature only verifies
        // when that same prefix is used.
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("ValbeVo.Support.V1|" + payload)));
    }
}
/// <summary>
/// Returned by Resolve: the checked company with the ids of the chosen client user and the internal
/// operator.
/// </summary>
public sealed class LegacySupportIdentity
{
    public int CompanyId { get; set; }
    public int ClientUserId { get; set; }
    public int OperatorId { get; set; }
}
/// <summary>
/// Fields recovered from a verified handoff token, with Document already normalized.
/// </summary>
public sealed class LegacySupportRequest
{
    public int CompanyId { get; set; }
    public string Document { get; set; }
    public string OperatorLogin { get; set; }
}
