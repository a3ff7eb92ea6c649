using AlriMex.UI.WebReports;
using Xunit;

namespace AlriMex.Tests;

public class ReportTests
{
    public ReportTests() => Licensed.Trial();

    [Fact]
    public void ClosedRBlockIsTakenOutOfAReply()
    {
        var reply = "Try this:\n\n```r\nx <- c(1, 2)\nmean(x)\n```\n\n```python\nprint(1)\n```\n\n```r\nunclosed";
        Assert.Equal(["x <- c(1, 2)\nmean(x)"], CompletedCodeBlocks.Read(reply));
    }
}
