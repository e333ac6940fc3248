/*
 * Checks the protect and unprotect pair of AccountingDeliverySecurity against the key read from an
 * environment variable, and then the random token and its hash. The key variable is set, switched
 * and cleared inside try, and finally restores whatever it held before. The "SyriVia settings"
 * collection keeps xUnit from running this class in parallel with other classes of the same
 * collection, which would see the changed key.
 */
using System;
using System.Security.Cryptography;
using SyriVia.Services.Accounting;
using Xunit;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// The accounting delivery keeps the zip password and the download token encrypted for one purpose
/// (company, recipient) under the system key, and looks tokens up by their hash.
/// </summary>
[Collection("SyriVia settings")]
public class AccountingDeliverySecurityTests
{
    [Fact]
    public void Protected_value_opens_only_under_its_own_purpose_and_key()
    {
        const string variable = "SYRIVIA__Sistema__ChaveCriptografia";
        var previous = Environment.GetEnvironmentVariable(variable);
        try
        {
            Environment.SetEnvironmentVariable(variable, "chave-de-teste");
            var protegido = AccountingDeliverySecurity.Protect("senha-do-zip", "zip-password:10");

            // Two protections of the same text and purpose differ, so each carries fresh
            // randomness.
            Assert.NotEqual(protegido, AccountingDeliverySecurity.Protect("senha-do-zip", "zip-password:10"));
            Assert.Equal("senha-do-zip", AccountingDeliverySecurity.Unprotect(protegido, "zip-password:10"));
            // The purpose is bound into the result: "zip-password:11" cannot open what was sealed
            // for "zip-password:10".
            Assert.Throws<CryptographicException>(() => AccountingDeliverySecurity.Unprotect(protegido, "zip-password:11"));

            Environment.SetEnvironmentVariable(variable, "outra-chave");
            Assert.Throws<CryptographicException>(() => AccountingDeliverySecurity.Unprotect(protegido, "zip-password:10"));

            Environment.SetEnvironmentVariable(variable, "");
            // An empty key is refused up front with InvalidOperationException, not a
            // CryptographicException.
            Assert.Throws<InvalidOperationException>(() => AccountingDeliverySecurity.Protect("x", "zip-password:10"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(variable, previous);
        }

        var token = AccountingDeliverySecurity.CreateToken();
        // 43 URL-safe base64 characters without padding is the length 32 bytes encode to.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", token);
        // Equal hashes for the same token are what let a stored hash find the token later.
        Assert.Equal(AccountingDeliverySecurity.HashToken(token), AccountingDeliverySecurity.HashToken(token));
        Assert.NotEqual(AccountingDeliverySecurity.HashToken(token), AccountingDeliverySecurity.HashToken(AccountingDeliverySecurity.CreateToken()));
    }
}
