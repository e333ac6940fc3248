/*
 * Exercises SyriVia DAO rules with no database. Private static helpers are reached through Call,
 * and a few public members are called directly. Covered: ORDER BY column and direction guards,
 * integer-only ID lists, wallet code parsing, repair of garbled API names, plan totals and the
 * NFSe description, settlement of receivables, delinquent-list ordering, phone storage format, and
 * the SQL batch built when importing notes of two models. The import test reads that batch from
 * the DAO's private _cn field after the run against the absent server fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Program.Tests.SyriVia.Dados;

using BO = global::SyriVia.BusinessObject;
using Banco = global::SyriVia.Classes.AcessoBanco;
using Dados = global::SyriVia.Classes.AcessoDados;

/// <summary>
/// The rules 003's data layer rests on that run without SQL Server: the guards that keep grid
/// input out of the SQL text, the readers' repairs and the row models' derived values.
/// The DAOs keep these helpers private, so they are called as the DAO calls them (reflection).
/// </summary>
public class DadosRulesTests
{
    /// <summary>
    /// Only non-public static methods are found, so a rename, or a change to public or instance,
    /// fails Assert.NotNull. Arguments are passed in order, and the returned object is cast to T.
    /// Two overloads with the same name would make GetMethod throw AmbiguousMatchException.
    /// </summary>
    private static T Call<T>(Type dao, string metodo, params object[] args)
    {
        MethodInfo m = dao.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static);
        Assert.NotNull(m);
        return (T)m.Invoke(null, args);
    }

    /// <summary>
    /// A plain or dotted identifier passes. Text with a space, semicolon or quote is refused, and
    /// so are empty and null. On refusal the MetodosRecebimento helper returns "1", so ORDER BY 1
    /// is used, and the Treinamentos helper returns false.
    /// </summary>
    [Theory]
    [InlineData("mr.Descricao", true)]
    [InlineData("DataCadastro", true)]
    [InlineData("Descricao DESC", false)]
    [InlineData("1; DROP TABLE Users", false)]
    [InlineData("Nome'--", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Grid_sort_column_reaches_ORDER_BY_only_as_an_identifier(string? coluna, bool aceita)
    {
        Assert.Equal(aceita ? coluna : "1", Call<string>(typeof(Banco.Cadastros.MetodosRecebimento), "ColunaOrdenacao", coluna));
        Assert.Equal(aceita, Call<bool>(typeof(Banco.Cadastros.Treinamentos), "NomeColunaValido", coluna));
    }

    [Theory]
    [InlineData(" asc ", "ASC")]
    [InlineData("ASC", "ASC")]
    [InlineData("desc", "DESC")]
    [InlineData("ASC; DELETE FROM Logs", "DESC")]
    [InlineData(null, "DESC")]
    public void Grid_sort_direction_is_ASC_or_DESC_only(string? direcao, string esperado)
    {
        // The direction is trimmed and matched regardless of case. Anything else, including
        // appended SQL and null, becomes DESC.
        Assert.Equal(esperado, Call<string>(typeof(Banco.Cadastros.MetodosRecebimento), "DirecaoOrdenacao", direcao));
    }

    /// <summary>
    /// Only Titulo at index 1 takes the requested direction. Index 2 names an injected column and
    /// index 5 is out of range, and both fall back to DataInicial DESC whatever the direction.
    /// </summary>
    [Theory]
    [InlineData(1, "desc", "Titulo DESC")]
    [InlineData(1, "asc", "Titulo ASC")]
    [InlineData(2, "asc", "DataInicial DESC")]
    [InlineData(5, "asc", "DataInicial DESC")]
    public void Announcement_grid_orders_only_by_its_known_columns(int coluna, string direcao, string esperado)
    {
        var grid = new BO.DataTableAjaxPostModelBO
        {
            columns = new List<BO.Column>
            {
                new BO.Column { data = "MensagensComunicadosID" },
                new BO.Column { data = "Titulo" },
                new BO.Column { data = "Mensagem; DROP TABLE Users" }
            },
            order = new List<BO.Order> { new BO.Order { column = coluna, dir = direcao } }
        };

        Assert.Equal(esperado, Call<string>(typeof(Banco.Cadastros.MensagensComunicados), "GetOrderBy", grid));
    }

    /// <summary>
    /// The two DAOs differ. MetodosRecebimento parses each item as an int, so 01 becomes 1.
    /// Treinamentos keeps the digits as written, so 01 stays 01. An item with anything but digits
    /// and spaces, such as " 4) OR 1=1 --", is dropped.
    /// </summary>
    [Theory]
    [InlineData(" 01,abc,2", "1,2", "01,2")]
    [InlineData("3, 4) OR 1=1 --,5", "3,5", "3,5")]
    [InlineData("", "", "")]
    public void Id_lists_put_into_IN_clauses_keep_only_integers(string valores, string metodosRecebimento, string treinamentos)
    {
        Assert.Equal(metodosRecebimento, Call<string>(typeof(Banco.Cadastros.MetodosRecebimento), "SomenteInteiros", valores));
        Assert.Equal(treinamentos, Call<string>(typeof(Banco.Cadastros.Treinamentos), "FiltrarInteiros", valores));
    }

    /// <summary>
    /// Digits in the description come first: 09 from "09 - Simples", 17 from "Cart 17A2". Next come
    /// the leading digits of the bank wallet (237). With no number in either, the result is empty.
    /// </summary>
    [Theory]
    [InlineData("09 - Simples", "237 - Bradesco", "09")]
    [InlineData("Simples", "237 Banco - Simples", "237")]
    [InlineData("Cart 17A2", null, "17")]
    [InlineData("Simples", "Bradesco", "")]
    [InlineData(null, null, "")]
    public void Billet_wallet_code_comes_from_the_description_then_the_bank_wallet(string? descricao, string? bancoCarteira, string esperado)
    {
        Assert.Equal(esperado, Call<string>(typeof(Banco.Cadastros.ContasBancarias), "ResolveCarteiraCodigo", descricao, bancoCarteira));
    }

    /// <summary>
    /// The first two inputs are garbled forms of the expected texts and must be repaired. Correct
    /// accented text and a lone "Ã" before plain letters are left alone, and empty stays empty.
    /// </summary>
    [Theory]
    [InlineData("Importa\u00C3\u00A7\u00C3\u00A3o de NF 62", "Importação de NF 62")]
    [InlineData("API Pessoas \u00E2\u20AC\u201C Consulta", "API Pessoas \u2013 Consulta")]
    [InlineData("São Paulo", "São Paulo")]
    [InlineData("Ãgua", "Ãgua")]
    [InlineData("", "")]
    public void Garbled_API_names_are_repaired_and_correct_ones_kept(string lido, string esperado)
    {
        Assert.Equal(esperado, Call<string>(typeof(Banco.Cadastros.EmpresasPlanosAPIs), "CorrigirTextoMojibake", lido));
    }

    [Fact]
    public void Company_plan_total_and_NFSe_description_count_plans_and_active_APIs_only()
    {
        var empresa = new Dados.Cadastros.Empresas
        {
            Planos = new List<Dados.Cadastros.EmpresasPlanos>
            {
                new Dados.Cadastros.EmpresasPlanos { DescricaoPlano = "NF 62 - 100 notas", Valor = 99.90m },
                new Dados.Cadastros.EmpresasPlanos { DescricaoPlano = "nf 62 - 100 notas", Valor = 10m }
            },
            APIs = new List<Dados.Cadastros.EmpresasPlanosAPIs>
            {
                new Dados.Cadastros.EmpresasPlanosAPIs { NomePlanoAPI = "API Pessoas", Valor = 20m, Ativo = true },
                new Dados.Cadastros.EmpresasPlanosAPIs { NomePlanoAPI = "API NF 62", Valor = 30m, Ativo = false }
            }
        };

        // The total sums every plan but only active APIs: 99.90 + 10 + 20 = 129.90. The
        // description lists the two plans once, since they differ only in case, then adds the
        // active API after MAIS, upper-cased and ending with a period.
        Assert.Equal(129.90m, empresa.VALORTOTALPLANO);
        Assert.Equal("SERVICO DE EMISSAO NF 62 - 100 NOTAS MAIS API PESSOAS.", empresa.PlanoDescricaoNFSe);

        // A default Empresas yields a total of 0 and the bare "SERVICO DE EMISSAO." without
        // throwing.
        var semPlano = new Dados.Cadastros.Empresas();
        Assert.Equal(0m, semPlano.VALORTOTALPLANO);
        Assert.Equal("SERVICO DE EMISSAO.", semPlano.PlanoDescricaoNFSe);
    }

    /// <summary>
    /// Settled with nothing received takes the full value (150), and settled with a partial amount
    /// keeps it (149.9). Unsettled drops the received amount to 0. A zero value gives 0 even though
    /// 20 was received.
    /// </summary>
    [Theory]
    [InlineData(true, 150.0, 0.0, 150.0)]
    [InlineData(true, 150.0, 149.9, 149.9)]
    [InlineData(false, 150.0, 150.0, 0.0)]
    [InlineData(true, 0.0, 20.0, 0.0)]
    public void Settled_receivable_is_cleared_of_cancellation_and_carries_its_received_amount(bool quitado, double valor, double recebido, double esperado)
    {
        var conta = new Dados.Financeiro.ContasReceber
        {
            Quitado = quitado, Status = 9, Cancelado = true, CanceladoID = 5, DataCancelado = new DateTime(2025, 1, 2),
            Valor = (decimal)valor, ValorRecebidoRetorno = (decimal)recebido
        };

        // Both helpers return nothing, so Call<object> receives null and the test reads the
        // changes off conta.
        Call<object>(typeof(Banco.Financeiro.ContasReceber), "NormalizeCancellationWhenSettled", conta);
        Call<object>(typeof(Banco.Financeiro.ContasReceber), "NormalizeReceiptAmountBySettlementState", conta);

        Assert.Equal((decimal)esperado, conta.ValorRecebidoRetorno);
        Assert.Equal(quitado ? 1 : 9, conta.Status);
        // Settled rows move from status 9 to 1 and lose at least one of the cancel flag, ID or
        // date. Unsettled rows keep all three and status 9.
        Assert.Equal(!quitado, conta.Cancelado == true && conta.CanceladoID == 5 && conta.DataCancelado != null);
    }

    [Theory]
    [InlineData("ValorReal", true, "ISNULL(ValorReal, 0) DESC")]
    [InlineData("VencimentoDoBoleto", false, "BoletoDataVencimento ASC")]
    [InlineData("NomeSacado; DROP TABLE Boletos", false, "ISNULL(NomeSacado, N'') ASC")]
    [InlineData(null, true, "ISNULL(NomeSacado, N'') DESC")]
    public void Delinquent_list_orders_by_mapped_columns_with_a_total_tie_break(string? coluna, bool desc, string inicio)
    {
        // Grid names map to SQL expressions: VencimentoDoBoleto to BoletoDataVencimento, and text
        // columns are wrapped in ISNULL. An unknown or null name falls back to NomeSacado. Every
        // result ends with ContaReceberID ASC, so equal sort values still come out in a fixed
        // order.
        string orderBy = Call<string>(typeof(Banco.Financeiro.ContasReceber), "ResolveInadimplentesOrderBy", coluna, desc);

        Assert.StartsWith(inicio + ",", orderBy);
        Assert.EndsWith("ContaReceberID ASC", orderBy);
        Assert.DoesNotContain("DROP", orderBy);
    }

    [Fact]
    public void Due_date_change_without_instalments_is_refused_before_the_database()
    {
        var dao = new Banco.Financeiro.ContasReceber(new BO.UsuarioBO { EmpresaID = 1, UserID = 1 });

        // Both a null plan and an empty plan must be refused, which returns false before any
        // command is run.
        Assert.False(dao.ApplyDueDateChangePlan(null));
        Assert.False(dao.ApplyDueDateChangePlan(new global::SyriVia.Services.Payments.DueDateChangePlan()));
    }

    /// <summary>
    /// A longer number keeps its last 11 digits, so the +55 prefix goes. An empty phone becomes
    /// 11999999999, and eight digits are left-padded with zeros to 10. The stored text is
    /// MascaraTelefone2 of those digits.
    /// </summary>
    [Theory]
    [InlineData("+55 (11) 98765-4321", "11987654321")]
    [InlineData("", "11999999999")]
    [InlineData("3322-1100", "0033221100")]
    public void Trial_company_phone_is_stored_as_a_10_or_11_digit_masked_number(string telefone, string digitos)
    {
        string gravado = Call<string>(typeof(Banco.Cadastros.Empresas), "FormatPhoneForDatabase", telefone);

        Assert.Equal(digitos, global::SyriVia.Utils.FiltraNumeros(gravado));
        Assert.Equal(global::SyriVia.Utils.MascaraTelefone2(digitos), gravado);
    }

    [Fact]
    public void Importing_notes_of_two_models_declares_the_renumbering_variable_once()
    {
        // Local factory that fills every field the insert reads. ID and IDVSCOMSyncNFe share the
        // given id, and each note gets a new GUID.
        Dados.NotasFiscais.NFModelo2122.NFModelo2122_Importada Nota(long id, string modelo) => new()
        {
            EmpresaID = 1, ID = id, IDVSCOMSyncNFe = id, GUID = Guid.NewGuid(), Modelo = modelo, Serie = "1",
            RazaoSocial = "Cliente", Endereco = "Rua A", Numero = "1", Complemento = "", Bairro = "Centro",
            Cidade = "Campinas", Estado = "SP", Observacao = "", DiscriminacaoServicosNF21 = "",
            DataEmissao = new DateTime(2024, 3, 1), DataPrestacao = new DateTime(2024, 3, 1)
        };
        var dao = new Banco.NotasFiscais.NFModelo2122.NFModelo2122_Importada(new BO.UsuarioBO { EmpresaID = 1, UserID = 1 });

        // No server listens here, so the batch is built and its run fails; the text stays on the command.
        dao.InsertImportada(new() { Nota(1, "21"), Nota(2, "22") }, new(), true, false, 1, false);

        // _cn is private. Its command still holds the batch text after the run failed, so the test
        // can inspect what was built.
        var cn = (global::SyriVia.Connection)dao.GetType().GetField("_cn", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dao)!;
        string sql = cn.ComandoSQL.CommandText;
        // Each of the two notes calls the renumbering procedure once, while @NumeroNota must be
        // declared only once. T-SQL refuses a second DECLARE of the same variable in one batch, so
        // the whole import would fail.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(sql, "up_updVerificaRenumeraNFModelo2122").Count);
        Assert.Contains("DECLARE @NumeroNota", sql);
        Assert.Equal(sql.IndexOf("DECLARE @NumeroNota"), sql.LastIndexOf("DECLARE @NumeroNota"));
    }
}
