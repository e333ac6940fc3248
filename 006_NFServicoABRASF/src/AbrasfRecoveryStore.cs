/*
 * Reads one page of up to 500 sent remittances for the configured environment, ordered by ID after
 * a caller-supplied cursor. Each remittance is paired with its latest return row and its latest
 * Envio attempt for the same RPS number, series and environment. ReadPageAsync maps each row into
 * an AbrasfRecoveryCandidate, turning missing text into empty strings and missing numbers or dates
 * into null.
 */
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;

namespace NFServicoABRASF;

public sealed record AbrasfRecoveryCandidate(NFSeCampinas_RPSRemessa Remessa, string Protocol, long? Numero, string Verificacao, DateTime? Emissao, string SignedXml);

public sealed class AbrasfRecoveryStore
{
    /// <summary>
    /// OUTER APPLY keeps remittances that have no return or attempt yet; their protocol, signed XML
    /// and verification code then come back empty, and NumeroNFe and the date come back null. The
    /// prestador filter removes '.', '/' and '-' from the stored document, so the parameter must be
    /// digits only. A null parameter disables the filter.
    /// </summary>
    private readonly string connectionString; internal const string Query=
        @"
SELECT TOP (500) r.NFSeCampinas_RPSRemessaID,r.EmpresaID,r.CPFCNPJPrestador,
       r.InscricaoMunicipalPrestador,r.NumeroRPS,r.SerieRPS,r.TipoRPS,r.TipoAmbiente,r.Cancelada,
       t.Protocolo,t.XmlAssinado,ret.NumeroNFe,ret.CodigoVerificacao,ret.DataEmissaoRPS
  FROM dbo.NFSeCampinas_RPSRemessa r
 OUTER APPLY (SELECT TOP (1) x.NumeroNFe,x.CodigoVerificacao,x.DataEmissaoRPS
                FROM dbo.NFSeCampinas_RPSRetorno x
               WHERE x.NFSeCampinas_RPSRemessaID=r.NFSeCampinas_RPSRemessaID
               ORDER BY x.NFSeCampinas_RPSRetornoID DESC) ret
 OUTER APPLY (SELECT TOP (1) a.Protocolo,a.XmlAssinado
                FROM dbo.NFSeCampinas_RPSTentativa a
               WHERE a.NFSeCampinas_RPSRemessaID=r.NFSeCampinas_RPSRemessaID
                 AND a.Operacao=N'Envio' AND a.NumeroRPS=r.NumeroRPS AND a.SerieRPS=r.SerieRPS
                 AND a.TipoAmbiente=r.TipoAmbiente
               ORDER BY a.NFSeCampinas_RPSTentativaID DESC) t
 WHERE r.Enviada=1 AND r.TipoAmbiente=@Ambiente AND r.NFSeCampinas_RPSRemessaID>@After
   AND (@Prestador IS NULL OR REPLACE(REPLACE(REPLACE(r.CPFCNPJPrestador,'.',''),'/',''),'-','')=@Prestador)
 ORDER BY r.NFSeCampinas_RPSRemessaID;";
    public AbrasfRecoveryStore(string? connectionString=null)=>this.connectionString=connectionString??SyriVia.Connection.ResolveEffectiveConnectionString();
    public async Task<IReadOnlyList<AbrasfRecoveryCandidate>> ReadPageAsync(long after,string? prestador,CancellationToken ct)
    {
        using var connection=new SqlConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        using var command=new SqlCommand(Query,connection){CommandTimeout=30};
        command.Parameters.Add("@Ambiente",SqlDbType.Int).Value=SyriVia.Utils.AmbienteEnvioNFSe;
        command.Parameters.Add("@After",SqlDbType.BigInt).Value=after;
        // The varchar size of 14 matches a CNPJ written as digits only.
        command.Parameters.Add("@Prestador",SqlDbType.VarChar,14).Value=(object?)prestador??DBNull.Value;
        using var reader=await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var results=new List<AbrasfRecoveryCandidate>();
        string Text(string name)=>reader[name] is DBNull?"":Convert.ToString(reader[name])!;
        long? Number(string name)=>reader[name] is DBNull?null:Convert.ToInt64(reader[name]);
        while(await reader.ReadAsync(ct).ConfigureAwait(false)){
            // Number(...).Value throws if the ID or NumeroRPS column is null. Enviada is set to
            // true because the query only returns rows with Enviada=1, and a null Cancelada reads
            // as false.
            var r=new NFSeCampinas_RPSRemessa{NFSeCampinas_RPSRemessaID=Number("NFSeCampinas_RPSRemessaID").Value,EmpresaID=Convert.ToInt32(reader["EmpresaID"]),CPFCNPJPrestador=Text("CPFCNPJPrestador"),InscricaoMunicipalPrestador=Text("InscricaoMunicipalPrestador"),NumeroRPS=Number("NumeroRPS").Value,SerieRPS=Text("SerieRPS"),TipoRPS=Text("TipoRPS"),TipoAmbiente=Convert.ToInt32(reader["TipoAmbiente"]),Enviada=true,Cancelada=!(reader["Cancelada"] is DBNull)&&Convert.ToBoolean(reader["Cancelada"])};
            DateTime? date=reader["DataEmissaoRPS"] is DBNull?null:Convert.ToDateTime(reader["DataEmissaoRPS"]);
            // Dates in the year 1900 or earlier become null, so a stored 1900-01-01 yields no
            // Emissao.
            results.Add(new(r,Text("Protocolo"),Number("NumeroNFe"),Text("CodigoVerificacao"),date?.Year>1900?date:null,Text("XmlAssinado")));
        }
        return results;
    }
}
