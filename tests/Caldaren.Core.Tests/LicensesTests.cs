/*
 * Checks that every license entry gives non-blank text and that at least one holds the MIT License
 * notice.
 */
using Caldaren.Core;

public class LicensesTests
{
    [Fact]
    public void EveryComponentReturnsItsText()
    {
        Assert.All(Licenses.All, c => Assert.False(string.IsNullOrWhiteSpace(c.Text())));
        Assert.Contains(Licenses.All, c => c.Text().Contains("MIT License"));
    }
}
