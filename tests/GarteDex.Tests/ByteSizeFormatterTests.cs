/*
 * Pins the formatter's output for chosen byte counts: negative counts read as zero, values keep
 * one decimal, and TB is the largest unit.
 */
using GarteDex.Windows.Helpers;
using Xunit;

namespace GarteDex.Tests;

public class ByteSizeFormatterTests
{
    /// <summary>
    /// 1,048,575 bytes is one byte short of 1 MiB, yet the expected text is 1.0 MB rather than
    /// 1024.0 KB.
    /// </summary>
    [Theory]
    [InlineData(-5L, "0 B")]
    [InlineData(0L, "0 B")]
    [InlineData(1_572_864L, "1.5 MB")]
    [InlineData(1_048_575L, "1.0 MB")]
    [InlineData(5L << 50, "5120.0 TB")]
    public void Format_PicksTheUnitAndRoundsToOneDecimal(long bytes, string expected)
    {
        Assert.Equal(expected, ByteSizeFormatter.Format(bytes));
    }

    [Fact]
    public void FormatParts_SplitsValueAndUnit_AndKeepsZeroPlain()
    {
        Assert.Equal(("0", "B"), ByteSizeFormatter.FormatParts(0));
        Assert.Equal(("2.5", "GB"), ByteSizeFormatter.FormatParts(5L << 29));
    }
}
