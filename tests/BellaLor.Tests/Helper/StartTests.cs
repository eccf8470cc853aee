/*
 * Checks that Program.Main refuses bad command lines with exit code 2.
 */
using BellaLor.Helper;

namespace BellaLor.Tests.Helper;

public class StartTests
{
    const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";

    /// <summary>
    /// Each case breaks one part: the SID is missing, the verb is wrong, the SID is malformed, the
    /// culture is bad, or a --port option is given.
    /// </summary>
    [Theory]
    [InlineData("serve")]
    [InlineData("install", Sid)]
    [InlineData("serve", "not-a-sid")]
    [InlineData("serve", Sid, "--lang=not a culture!")]
    [InlineData("serve", Sid, "--port=1")]
    public void Anything_but_serve_with_a_sid_is_refused_at_once(params string[] args)
    {
        Assert.Equal(2, Program.Main(args));
    }
}
