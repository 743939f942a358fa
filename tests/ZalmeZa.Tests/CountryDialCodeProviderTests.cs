/*
 * Checks that CountryDialCodeProvider.GetAll sorts ordinally by Code3, gives every country three
 * uppercase letters and a plus-prefixed dial code, and holds exactly one MEX entry with the
 * expected name and prefix.
 */
using Xunit;
using ZalmeZa.Test;

namespace ZalmeZa.Tests;

public class CountryDialCodeProviderTests
{
    [Fact]
    public void GetAll_ListsEveryCountryOrderedByCode3()
    {
        var countries = CountryDialCodeProvider.GetAll();

        Assert.Equal(countries.Select(c => c.Code3).Order(StringComparer.Ordinal), countries.Select(c => c.Code3));
        Assert.All(countries, c => Assert.Matches(@"^[A-Z]{3}$", c.Code3));
        Assert.All(countries, c => Assert.StartsWith("+", c.DialCode));
        var mexico = Assert.Single(countries, c => c.Code3 == "MEX");
        Assert.Equal(("Mexico", "+52 1"), (mexico.CountryName, mexico.DialCode));
    }
}
