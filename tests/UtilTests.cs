/*
 * Checks two COMMON Util helpers: timestamps count seconds since 1970 UTC whatever the DateTime's
 * kind, and folder names holding any of eight listed characters are invalid.
 */
using System;
using COMMON;
using Xunit;

public class UtilTests
{
    [Fact]
    public void TimestampIsUnixTime()
    {
        // 2020-01-01 is 18262 days after 1970-01-01, and 18262 × 86400 = 1577836800.
        Assert.Equal(1577836800, Util.GetTimestampFromDateTime(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        Assert.Equal(1577836800, Util.GetTimestampFromDateTime(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime()));
    }

    [Fact]
    public void FolderNamesWithTheListedCharactersAreInvalid()
    {
        Assert.True(Util.IsValid("Mails 2024"));
        foreach (char c in @"@/<>\:*?")
        {
            Assert.False(Util.IsValid("Mails" + c), c.ToString());
        }
    }
}
