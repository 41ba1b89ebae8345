/*
 * Tests the game client: how LauncherHandoff reads the launcher's ticket and flag, Fmt.Int
 * grouping, ClientVersion comparison, and ApiException's retry detail. LauncherHandoff holds
 * static state, so the Take test resets it before and after, and it restores the process
 * environment in finally.
 */
using Pelralio.Net;
using Pelralio.UI;

namespace BriroVio.Tests;

public class PelralioTests
{
    [Fact]
    public void HandoffTakesAValidTicketOnceAndClearsIt()
    {
        const string ticket = "tok-0123456789abcdef";
        // The ticket is padded with spaces to show that Take trims it.
        Environment.SetEnvironmentVariable(LauncherHandoff.TokenVariable, " " + ticket + " ");
        LauncherHandoff.ResetForTests();
        try
        {
            Assert.Equal(ticket, LauncherHandoff.Take());
            // Take clears the variable and records Launched. A second Take then returns null, so
            // the ticket can be used only once.
            Assert.Null(Environment.GetEnvironmentVariable(LauncherHandoff.TokenVariable));
            Assert.True(LauncherHandoff.Launched);
            Assert.Null(LauncherHandoff.Take());
        }
        finally
        {
            Environment.SetEnvironmentVariable(LauncherHandoff.TokenVariable, null);
            LauncherHandoff.ResetForTests();
        }
    }

    [Theory]
    [InlineData("short", null, null, false)]
    [InlineData("tok 0123456789abcdef", null, null, false)]
    [InlineData(null, "1", null, true)]
    [InlineData("bad!0123456789abcdef", "1", null, true)]
    [InlineData("tok-0123456789abcdef", null, "tok-0123456789abcdef", true)]
    public void HandoffReadsOnlyValidTicketsAndTheLaunchedFlag(string? token, string? launcher, string? expected, bool launched)
    {
        // Read takes a lookup function, so these cases never touch the process environment.
        var env = new Dictionary<string, string?> { [LauncherHandoff.TokenVariable] = token, [LauncherHandoff.LauncherVariable] = launcher };
        // An invalid ticket such as "short", or one with a space or "!", reads as null. Launcher
        // "1" sets launched even when the ticket is invalid, and a valid ticket alone also counts
        // as launched.
        Assert.Equal((expected, launched), LauncherHandoff.Read(k => env[k]));
    }

    [Theory]
    [InlineData(0, "0")]
    [InlineData(999, "999")]
    [InlineData(1000, "1.000")]
    [InlineData(4500, "4.500")]
    [InlineData(1234567, "1.234.567")]
    [InlineData(-1234567, "-1.234.567")]
    public void FmtIntGroupsThousandsWithDots(long n, string text) => Assert.Equal(text, Fmt.Int(n));

    [Theory]
    [InlineData("0.9.2", "0.10.0", true)]
    [InlineData("0.10.0", "0.9.2", false)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.0-beta", "1.2.1", true)]
    [InlineData("0.1.0", null, false)]
    public void ClientVersionIsOlderComparesNumerically(string version, string? minimum, bool older) =>
        Assert.Equal(older, ClientVersion.IsOlder(version, minimum));

    [Fact]
    public void ApiExceptionReadsRetryAfterFromDetails()
    {
        // Only a numeric retryAfterSeconds detail is read. A string value, or no details at all,
        // gives null.
        Assert.Equal(7, new ApiException(429, "rate_limited", "m", new() { ["retryAfterSeconds"] = 7L }).RetryAfterSeconds);
        Assert.Null(new ApiException(429, "rate_limited", "m", new() { ["retryAfterSeconds"] = "logo" }).RetryAfterSeconds);
        Assert.Null(new ApiException(500, "x", "m").RetryAfterSeconds);
    }
}
