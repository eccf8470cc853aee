// Namespace StringsTests, not Strings: a namespace BellaLor.Tests.Strings would hide the class
// BellaLor.Strings from every other test namespace under BellaLor.Tests.
namespace BellaLor.Tests.StringsTests;

public class LocalisedTests
{
    [Fact]
    public void Text_returns_the_sentence_and_substitutes_its_arguments()
    {
        // With no arguments the sentence comes back as stored; with ["25"] its {0} is filled in.
        Assert.Equal("Pro", Localised.Text("Badge_Pro", null, "fallback"));
        Assert.Equal("SAVE 25%", Localised.Text("Offer_Save", ["25"], "fallback"));
    }

    [Theory]
    [InlineData("")]                             // empty key
    [InlineData("No_SuchKey")]                   // missing entry
    [InlineData("Offer_Save")]                   // "{0}" with no arguments
    public void Text_takes_the_fallback_when_there_is_nothing_to_show(string key)
    {
        // A null argument list and an empty one must both fall back for each of the three keys.
        Assert.Equal("fallback", Localised.Text(key, null, "fallback"));
        Assert.Equal("fallback", Localised.Text(key, [], "fallback"));
    }

    [Fact]
    public void Text_takes_the_fallback_when_a_placeholder_has_no_argument()
    {
        // Badge_FreeExplanation asks for {0} and {1}.
        Assert.Equal("fallback", Localised.Text("Badge_FreeExplanation", ["one driver update"], "fallback"));
    }

    /// <summary>
    /// A nested trailing group is cut as a whole, and full-width parentheses count too. When a
    /// group is cut, the space before it goes with it, but trailing spaces stay when nothing is
    /// cut. A group that is the whole sentence, an unbalanced close and an empty string are all
    /// left as they are.
    /// </summary>
    [Theory]
    [InlineData("a (b (c))", "a")]
    [InlineData("Weiter （empfohlen）", "Weiter")]
    [InlineData("No group here  ", "No group here  ")]
    [InlineData("(the whole thing)", "(the whole thing)")]
    [InlineData("unbalanced b)", "unbalanced b)")]
    [InlineData("", "")]
    public void WithoutTrailingParenthetical_cuts_only_a_balanced_trailing_group(string sentence, string expected)
    {
        Assert.Equal(expected, Localised.WithoutTrailingParenthetical(sentence));
    }
}
