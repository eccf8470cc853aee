/*
 * Parses UTF-16 bytes with a byte-order mark and checks the results. Section names keep their
 * written case, but lookups ignore case. A semicolon starts a comment only outside quotes. Values
 * come back raw until ResolveStrings or DeclaredCatalogs replaces %name% tokens with [strings]
 * entries.
 */
using System.Text;
using BellaLor.Parser;

namespace BellaLor.Tests.Parser;

public class InfDocumentTests
{
    [Fact]
    public void Parse_reads_sections_strings_values_and_declared_catalogs()
    {
        var text = """
            [Version]
            Provider = %Maker%   ; the maker
            CatalogFile = "base.cat"
            CatalogFile.NTamd64 = %Cat64%
            [strings]
            Maker = "Contoso; Ltd"
            Cat64 = x64.cat
            """;
        var doc = InfDocument.Parse([.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(text)]);

        Assert.Equal(["Version", "strings"], doc.SectionNames);
        Assert.Equal("%Maker%", doc.GetValue("version", "PROVIDER"));
        Assert.Null(doc.GetValue("Version", "DriverVer"));
        // %% becomes one percent sign, and an unknown token such as %Nope% stays as written.
        Assert.Equal("Contoso; Ltd 100% %Nope%", doc.ResolveStrings("%Maker% 100%% %Nope%"));
        // The undecorated CatalogFile gets an empty decoration, and its quotes are stripped.
        Assert.Equal([("", "base.cat"), ("NTamd64", "x64.cat")], doc.DeclaredCatalogs());
    }
}
