/*
 * Reads NFS-e remittance data for the boleto flow and applies its fiscal rules. ResolveValue,
 * LockAccount and PrepareNewBoleto run on the shared command of the current boleto reservation
 * obtained through SharedCommand, and fail when none is available. PrepareNewBoleto locks the
 * receivable row before deciding whether to reuse an existing boleto or prepare a new one.
 * SynchronizeRate instead opens its own connection, loads one production remittance through
 * SourceSql and ReadSource, parses its authorized XML, and copies a withheld ISS rate onto the
 * matching company records.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Services.Billet;

/// <summary>Resolve o XML autorizado e totais da NFS-e imutável na reserva fiscal do boleto.</summary>
public sealed class NfseBillingStore
{
    /// <summary>
    /// Used only by SynchronizeRate; the static helpers work on the shared reservation command
    /// instead.
    /// </summary>
    private readonly string connectionString;
    private const string SourceSql = """

SELECT r.NFSeCampinas_RPSRemessaID,r.PessoaID,r.CPFCNPJPrestador,r.CPFCNPJTomador,
       r.NumeroRPS,r.SerieRPS,r.CompetenciaFaturamento,r.Enviada,r.Cancelada,r.TipoAmbiente,t.RespostaBruta
FROM dbo.NFSeCampinas_RPSRemessa r
OUTER APPLY (SELECT TOP(1) COALESCE(XmlAutorizado, RespostaBruta) RespostaBruta FROM dbo.NFSeCampinas_RPSTentativa
 WHERE NFSeCampinas_RPSRemessaID=r.NFSeCampinas_RPSRemessaID AND Operacao=N'Envio' AND Status=N'Autorizada'
 ORDER BY NFSeCampinas_RPSTentativaID DESC) t
WHERE r.EmpresaID=@SyncEmpresaID
""" + " ";

	/// <summary>Inicializa a instância.</summary>
	public NfseBillingStore(string connectionString = null) =>
		this.connectionString = connectionString ?? Connection.ResolveEffectiveConnectionString();

	/// <summary>
	/// Expects at most one row: it returns null on none and throws when a second row exists, so a
	/// filter matching several remittances fails instead of picking one. A null PessoaID becomes 0,
	/// while a null competence or XML stays null.
	/// </summary>
	private static Source ReadSource(SqlCommand command)
	{
		using var r = command.ExecuteReader();
		if (!r.Read()) return null;
		var item = new Source(
			Convert.ToInt64(r[0]),
			r.IsDBNull(1) ? 0 : Convert.ToInt64(r[1]),
			Convert.ToString(r[2]),
			Convert.ToString(r[3]),
			Convert.ToInt64(r[4]),
			Convert.ToString(r[5]),
			r.IsDBNull(6) ? null : Convert.ToDateTime(r[6]),
			Convert.ToBoolean(r[7]),
			Convert.ToBoolean(r[8]),
			Convert.ToInt32(r[9]),
			r.IsDBNull(10) ? null : Convert.ToString(r[10])
		);
		if (r.Read()) throw new System.InvalidOperationException("Não foi possível determinar uma única NFS-e para a cobrança.");
		return item;
	}

	/// <summary>
	/// Returns the amount to charge: the gross value for "Compra do Sistema" installments (trimmed,
	/// case-insensitive) or when no NFS-e settings row is found, otherwise the CalculateNet result
	/// when the settings mark ISS as withheld.
	/// </summary>
	internal static decimal ResolveValue(long personId, decimal gross, string installment)
	{
		if (string.Equals(installment?.Trim(), "Compra do Sistema",
			StringComparison.OrdinalIgnoreCase))
			return gross;

		using var command = SharedCommand();
		command.Parameters.Add("@SyncEmpresaID", SqlDbType.Int).Value = Utils.SyncEmpresaID;
		// Grouped records where the person is the payer and NFSE=1 come first; the person's origin
		// company, other than the sync company, is used only when the person has no grouped record
		// at all. Rows therefore come from one branch, and two distinct grouped settings produce a
		// second row that throws below.
		command.CommandText = """
SELECT DISTINCT g.NFSE,g.NFSEDescontoISS,g.NFSETipoRecolhimento
FROM dbo.PessoasAgrupadas g WHERE g.PessoaPagadoraID=@PessoaID
 AND g.NFSE=1
UNION ALL
SELECT e.NFSE,e.NFSEDescontoISS,e.NFSETipoRecolhimento
FROM dbo.Pessoas p JOIN dbo.Empresas e ON e.EmpresaID=p.EmpresaOrigemID
WHERE p.PessoaID=@PessoaID AND e.EmpresaID<>@SyncEmpresaID
 AND NOT EXISTS(SELECT 1 FROM dbo.PessoasAgrupadas g WHERE g.PessoaPagadoraID=p.PessoaID)
""";
		command.Parameters.Add("@PessoaID", SqlDbType.BigInt).Value = personId;
		using var r = command.ExecuteReader();
		if (!r.Read()) return gross;
		// Withholding needs both NFSE true and collection type "R"; for example, NFSE true with
		// any other type returns gross even when a rate is set.
		var withheld = r.GetBoolean(0) && r.GetString(2) == "R";
		var rate = r.GetDecimal(1);
		if (r.Read()) throw new InvalidOperationException("Cadastro agrupado inconsistente para o tomador.");
		return withheld ? AuthorizedNfseAmounts.CalculateNet(gross, rate) : gross;
	}
	/// <summary>
	/// UPDLOCK with HOLDLOCK keeps an update lock on the receivable row until the surrounding
	/// transaction ends, so concurrent reservations for the same receivable wait on each other; it
	/// also throws when the receivable does not belong to the company.
	/// </summary>
	internal static void LockAccount(long accountId, int companyId)
	{
		using var command = SharedCommand();
		command.CommandText = "SELECT ContaReceberID FROM dbo.ContasReceber WITH(UPDLOCK,HOLDLOCK) WHERE ContaReceberID=@ID AND EmpresaID=@EmpresaID";
		command.Parameters.Add("@ID", SqlDbType.BigInt).Value = accountId;
		command.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = companyId;
		if (command.ExecuteScalar() is null)
			throw new InvalidOperationException("Cobrança não encontrada durante a reserva do boleto.");
	}

	/// <summary>Executa os cálculos fiscais antes de gerar o nosso número definitivo.</summary>
	internal static bool PrepareNewBoleto(long accountId, int companyId,
		Func<bool> reuseExisting, Action prepare)
	{
		// Locking first makes the reuse check and the preparation both run under the row lock, so
		// two concurrent callers cannot both find no boleto to reuse; false means an existing one
		// was reused and prepare was not called.
		LockAccount(accountId, companyId);
		if (reuseExisting()) return false;
		prepare();
		return true;
	}

	/// <summary>Revalida a NFS-e na competência e mantém a alíquota do cadastro da Empresa em vigor.</summary>
	public int SynchronizeRate(long remittanceId)
	{
		// Separate connection, outside the shared reservation transaction used by the static
		// helpers.
		using var connection = new SqlConnection(connectionString);
		connection.Open();
		using var command = connection.CreateCommand();
		command.Parameters.Add("@SyncEmpresaID", SqlDbType.Int).Value = Utils.SyncEmpresaID;
		command.Parameters.Add("@ID", SqlDbType.BigInt).Value = remittanceId;
		// Only sent, non-cancelled production remittances (TipoAmbiente 1) qualify; no match
		// returns 0 without touching companies.
		command.CommandText = SourceSql + " AND r.NFSeCampinas_RPSRemessaID=@ID AND r.Enviada=1 AND r.Cancelada=0 AND r.TipoAmbiente=1";
		var item = ReadSource(command);
		if (item is null) return 0;
		// Repeats the status checks and validates the parsed XML against the remittance, throwing
		// on any mismatch.
		var amounts = item.Read();
		if (!amounts.Withheld) return 0;
		// Matches companies by CNPJ stripped of dots, slashes, hyphens and spaces, e.g.
		// "12.345.678/0001-90" becomes "12345678000190", against the customer document; it skips
		// the sync company and companies already at the rate, and EXISTS rechecks that the
		// remittance still qualifies at update time. @SyncEmpresaID and @ID are reused from the
		// read.
		command.CommandText = """
UPDATE e SET NFSEDescontoISS=@Aliquota
FROM dbo.Empresas e
WHERE e.EmpresaID<>@SyncEmpresaID
 AND REPLACE(REPLACE(REPLACE(REPLACE(e.CNPJ,'.',''),'/',''),'-',''),' ','')=@Documento
 AND e.NFSEDescontoISS<>@Aliquota
 AND EXISTS(SELECT 1 FROM dbo.NFSeCampinas_RPSRemessa r WHERE r.NFSeCampinas_RPSRemessaID=@ID
            AND r.EmpresaID=@SyncEmpresaID AND r.Enviada=1 AND r.Cancelada=0 AND r.TipoAmbiente=1);
""";
		command.Parameters.Add("@Documento", SqlDbType.VarChar, 14).Value = amounts.CustomerDocument;
		// Declared as decimal(18,6) so the parameter carries an explicit precision and scale
		// instead of one inferred from the value.
		var rate = command.Parameters.Add("@Aliquota", SqlDbType.Decimal);
		rate.Precision = 18;
		rate.Scale = 6;
		rate.Value = amounts.Rate;
		// Number of companies whose rate changed; 0 when all already match.
		return command.ExecuteNonQuery();
	}
	private static SqlCommand SharedCommand()
	{
		// Throws when TryCreateCurrentSharedCommand yields no command, so ResolveValue and
		// LockAccount cannot run on their own connection.
		if (!Connection.TryCreateCurrentSharedCommand(true, out var command))
			throw new InvalidOperationException("O cálculo fiscal exige a transação de reserva do boleto.");
		return command;
	}

	/// <summary>
	/// One SourceSql row in column order; Person is 0 when PessoaID was null.
	/// </summary>
	private sealed record Source(
		long Id,
		long Person,
		string Provider,
		string Customer,
		long Rps,
		string Series,
		DateTime? Competence,
		bool Authorized,
		bool Cancelled,
		int Environment,
		string Xml)
	{
	/// <summary>Executa a operação.</summary>
	public AuthorizedNfseAmounts Read()
	{
		// SourceSql applies no status filter itself, so any remittance read through it is checked
		// here before its XML is trusted for amounts.
		if (!Authorized || Cancelled || Environment != 1)
			throw new InvalidOperationException(
				$"A remessa {Id} não é uma NFS-e autorizada de produção ativa.");
		// The remittance's provider and customer documents, RPS number, series and competence are
		// handed to ValidateIdentity on the parsed amounts.
		var amounts = AuthorizedNfseAmounts.ParseForFiscalPersistence(Xml);
		amounts.ValidateIdentity(Provider, Customer, Rps, Series, Competence);
		return amounts;
	}
	}
}
