/*
 * Reaches the internal AbrasfMonthlyPolicy by reflection to check how monthly billing picks
 * payers. It covers skipping payers already completed in the competence, applying a limit,
 * resolving explicitly requested CNPJs, and splitting e-mail recipients into valid and invalid.
 * Generic policy methods are closed over the local Payer record, with delegates passed in for its
 * id and document. Exceptions thrown inside the policy are unwrapped so the tests can assert on
 * their real types.
 */
using System.Reflection;
using NFServicoABRASF;
using Xunit;

namespace Program.Tests.NFServicoABRASF;

public class AbrasfMonthlyPolicyTests
{
    /// <summary>
    /// Carries only a payer id and a document, which may be punctuated or not.
    /// </summary>
    private sealed record Payer(long PessoaId, string Document);

    // AbrasfMonthlyPolicy is internal to the worker; its rules are reached by name.
    private static readonly Type Policy = typeof(AbrasfExecutionResult).Assembly.GetType("NFServicoABRASF.AbrasfMonthlyPolicy", true)!;

    /// <summary>
    /// A null generic argument means the method is not generic, and the arguments must match the
    /// target's parameters in count and order or Invoke throws.
    /// </summary>
    private static object? Call(string name, Type[]? generic, params object?[] args)
    {
        var method = Policy.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!;
        if (generic != null) method = method.MakeGenericMethod(generic);
        // Invoke wraps the target's exception in TargetInvocationException, and rethrowing
        // InnerException lets Assert.Throws see the policy's own type, at the cost of its original
        // stack trace.
        try { return method.Invoke(null, args); }
        catch (TargetInvocationException error) { throw error.InnerException!; }
    }

    /// <summary>
    /// Builds the internal completed-document type from a document and an optional payer id, in
    /// that constructor order.
    /// </summary>
    private static object Completed(string document, long? pessoaId) =>
        Activator.CreateInstance(Policy.Assembly.GetType("NFServicoABRASF.AbrasfMonthlyCompletedDocument", true)!, document, pessoaId)!;

    private static IList<Payer> PendingByPayer(IEnumerable<Payer> payers, IEnumerable<object> completed, int? limit)
    {
        // The policy takes a typed list of the internal type, so that list is created by
        // reflection and filled through the non-generic IList.
        var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Policy.Assembly.GetType("NFServicoABRASF.AbrasfMonthlyCompletedDocument", true)!))!;
        foreach (var item in completed) list.Add(item);
        return (IList<Payer>)Call("SelectPendingByPayer", [typeof(Payer)], payers, new Func<Payer, long>(p => p.PessoaId), new Func<Payer, string>(p => p.Document), list, limit)!;
    }

    [Fact]
    public void A_payer_billed_in_the_competence_is_skipped_but_another_payer_of_the_same_cnpj_is_not()
    {
        var payers = new[] { new Payer(1, "12.345.678/0001-95"), new Payer(2, "12345678000195"), new Payer(3, "98765432000110") };

        // Payer 1 was billed, so it is skipped. Payer 2 has the same digits once punctuation is
        // removed but is a different payer, so it stays, leaving 2 and 3.
        var pending = PendingByPayer(payers, [Completed("12345678000195", 1)], null);

        Assert.Equal(new long[] { 2, 3 }, pending.Select(p => p.PessoaId));
    }

    [Fact]
    public void A_completed_document_without_payer_skips_every_payer_of_that_cnpj_and_the_limit_cuts_the_rest()
    {
        var payers = new[] { new Payer(1, "12345678000195"), new Payer(2, "12345678000195"), new Payer(3, "98765432000110"), new Payer(4, "11222333000181") };

        // A completion with no payer id matches by document alone, so it removes payers 1 and 2
        // once punctuation is stripped. Of the remaining 3 and 4, the limit of 1 keeps the first,
        // which is 3.
        var pending = PendingByPayer(payers, [Completed("12.345.678/0001-95", null)], 1);

        Assert.Equal(new long[] { 3 }, pending.Select(p => p.PessoaId));
        // A limit of zero throws ArgumentOutOfRangeException even when nothing has been completed.
        Assert.Throws<ArgumentOutOfRangeException>(() => PendingByPayer(payers, [], 0));
    }

    [Fact]
    public void A_requested_cnpj_must_be_pending_or_already_billed()
    {
        var payers = new[] { new Payer(1, "12345678000195"), new Payer(3, "98765432000110") };
        Func<Payer, string> document = p => p.Document;

        // One requested CNPJ is pending, written with punctuation, and the other is already
        // billed. The billed one is accepted but not returned, so only payer 3 comes back.
        var selected = (List<Payer>)Call("SelectRequested", [typeof(Payer)], payers, document, new[] { "98.765.432/0001-10", "11222333000181" }, new[] { "11222333000181" })!;

        Assert.Equal(new long[] { 3 }, selected.Select(p => p.PessoaId));
        // A requested CNPJ that is neither a payer nor already billed throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Call("SelectRequested", [typeof(Payer)], payers, document, new[] { "55666777000100" }, Array.Empty<string>()));
    }

    [Fact]
    public void The_payer_addresses_are_split_into_valid_and_invalid_and_fall_back_only_when_empty()
    {
        // The list is split on semicolons and commas. The uppercase copy is dropped as a
        // case-insensitive duplicate of the first address, and the address with no domain is
        // reported as invalid.
        var recipients = Call("ResolveEmailRecipients", null, "a@x.com; A@X.com, errado@", "fallback@x.com")!;
        // A blank list falls back to the second argument as the destination.
        var fallback = Call("ResolveEmailRecipients", null, " ", "fallback@x.com")!;
        object? Prop(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target);

        Assert.Equal(new[] { "a@x.com" }, (IEnumerable<string>)Prop(recipients, "Valid")!);
        Assert.Equal(new[] { "errado@" }, (IEnumerable<string>)Prop(recipients, "Invalid")!);
        Assert.Equal("fallback@x.com", Prop(fallback, "Destination"));
    }
}
