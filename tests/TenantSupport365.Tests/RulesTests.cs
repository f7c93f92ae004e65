/*
 * Checks the rules the jobs rest on, mostly by calling static helpers directly: normalising a
 * domain, counting licence seats, rebuilding a query without its handler, and escaping Graph
 * search terms. Two tests use the shared app's TokenStore, TenantStore and ProblemLog, removing
 * the tenants they add and telling their problems apart by a location only they use.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using TenantSupport365.Pages;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>The rules the jobs rest on.</summary>
[Collection("app")]
public sealed class RulesTests(AppFixture app)
{
    [Fact]
    public void ADomainIsTheLowerCasePartAfterTheAtWithoutSchemeOrPath()
    {
        // Trimmed and lower-cased, with everything up to the @ dropped.
        Assert.Equal("contoso.nl", TenantLookup.Normalize(" Jan@Contoso.NL "));
        // A URL loses its scheme and its path.
        Assert.Equal("contoso.nl", TenantLookup.Normalize("https://contoso.nl/path"));
        Assert.Throws<ArgumentException>(() => TenantLookup.Normalize("not a domain"));
        Assert.Throws<ArgumentException>(() => TenantLookup.Normalize(""));
    }

    [Fact]
    public void ALicenceCountsGraceSeatsAsFreeAndReportsTheWorstStateFirst()
    {
        // 5 enabled plus 1 warning seat is 6 seats for 8 users, which leaves nothing free and 2
        // short.
        var twoShort = new SkuRow("s", "E3", "E3", Enabled: 5, Warning: 1, Suspended: 0, Used: 8);
        Assert.Equal((0, 2), (twoShort.Free, twoShort.Short));
        Assert.Contains("2", twoShort.Status);
        // 10 enabled plus 2 in grace is 12 seats for 11 users, so 1 is free; the 3 suspended seats
        // are not counted as seats.
        var grace = new SkuRow("s", "E3", "E3", Enabled: 10, Warning: 2, Suspended: 3, Used: 11);
        Assert.Equal((1, 0), (grace.Free, grace.Short));
        Assert.Contains("grace", grace.Status);
        // With 10 seats for 1 user and no warning seats, 3 suspended seats still give no status
        // text.
        Assert.Equal("", new SkuRow("s", "E3", "E3", 10, 0, 3, 1).Status);
        // A SKU with 10000 enabled seats counts as unlimited.
        Assert.True(new SkuRow("s", "Free", "FREE", 10000, 0, 0, 1).Unlimited);
    }

    [Fact]
    public void TheQueryWithoutTheHandlerKeepsRepeatedKeysEscaped()
    {
        var query = new QueryCollection(new Dictionary<string, StringValues>
        {
            ["id"] = new(["a b", "c"]), ["Handler"] = "Save",
        });
        // The handler key is dropped whatever its case, while each value of a repeated key is kept
        // and escaped, so a space becomes %20.
        Assert.Equal("?id=a%20b&id=c", AppPageModel.QueryWithoutHandler(query));
        // Nothing left gives an empty string rather than a lone ?.
        Assert.Equal("", AppPageModel.QueryWithoutHandler(new QueryCollection(new Dictionary<string, StringValues> { ["handler"] = "x" })));
    }

    [Fact]
    public void ASearchEscapesBackslashesBeforeQuotes()
        => Assert.Equal("&$search=" + Uri.EscapeDataString("\"displayName:a\\\\\\\"b\" OR \"mail:a\\\\\\\"b\"") + "&$count=true",
            MicrosoftApi.Search(" a\\\"b ", "displayName", "mail"));

    [Fact]
    public void ACustomerReachedThroughAPartnerUsesThePartnersSignInUntilItsOwnAdminSignsIn()
    {
        var tenants = app.Services.GetRequiredService<TenantStore>();
        var tokens = app.Services.GetRequiredService<TokenStore>();
        string partner = Guid.NewGuid().ToString(), customer = Guid.NewGuid().ToString();
        tenants.Add(partner, "rules-partner.example");
        tenants.Add(customer, "rules-customer.example", via: partner);
        try
        {
            // A customer added via the partner holds no token of its own until one is saved for
            // it.
            Assert.False(tokens.Has(customer));
            tokens.Save(partner, "anna@rules-partner.example", "refresh", "", 0);
            // Without a token of its own, the partner's account is the one reported for the
            // customer.
            Assert.Equal("anna@rules-partner.example", tokens.AccountFor(customer));
            Assert.True(tokens.IsPartnerSignIn(customer));
            // A token saved for the customer under the partner's account, even in other letter
            // case, doesn't count as the customer's own admin.
            tokens.Save(customer, "ANNA@rules-partner.example", "refresh", "", 0);
            Assert.False(tokens.HasOwnAdmin(customer));
            tokens.Save(customer, "admin@rules-customer.example", "refresh", "", 0);
            Assert.True(tokens.HasOwnAdmin(customer));
        }
        finally
        {
            // Cleanup sits in finally so these ids leave the shared stores even when an assert
            // fails.
            tokens.Forget(partner);
            tokens.Forget(customer);
            tenants.Remove(partner);
            tenants.Remove(customer);
        }
    }

    [Fact]
    public void AProblemsNotesAreMergedIntoItNewestFirst()
    {
        var log = app.Services.GetRequiredService<ProblemLog>();
        var first = log.Record("warning", "rules first", "GET /rules", null!)!;
        var second = log.Record("warning", "rules second", "GET /rules", null!)!;
        log.AddNote(first, "one");
        log.AddNote(first, "two");
        // Read lists problems newest first, so the second one recorded comes before the first.
        var read = ProblemLog.Read().Where(p => p.Where == "GET /rules").ToList();
        Assert.Equal([second, first], read.Select(p => p.Id));
        // Notes are joined with " / " in the order they were added.
        Assert.Equal("one / two", read[1].Note);
    }
}
