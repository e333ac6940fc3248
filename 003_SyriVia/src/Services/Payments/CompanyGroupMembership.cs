namespace SyriVia.Services.Payments;

/// <summary>
/// Agrupamento payer-centric resolvido para exibicao em listas financeiras.
///
/// EhPagador=true marca o proprio pagador.
/// PessoaPagadoraID e usado pela tela para montar o link para a tela de detalhes.
/// </summary>
public sealed class CompanyGroupMembership
{
    public long PessoaPagadoraID { get; set; }
    public string NomePagador { get; set; }
    public bool EhPagador { get; set; }

    /// <summary>
    /// Any positive payer ID means the record belongs to a group; Papel and Url are null otherwise.
    /// </summary>
    public bool Agrupada => PessoaPagadoraID > 0;

    public string Papel => !Agrupada ? null : (EhPagador ? "Pagador" : "Integrante");
    public string Url => !Agrupada ? null : "/MenuSync/Financial/GroupedPayers/Details/" + PessoaPagadoraID;
}
