using PdfEditor;
using Xunit;

[Collection("settings")]
public class PageRangesTests
{
    [Fact]
    public void PageListWithOpenRangeGivesZeroBasedPages()
    {
        // An open range "8-" runs to the last page, so with 10 pages it yields indexes 7, 8 and 9.
        Assert.Equal(new[] { 0, 1, 2, 4, 7, 8, 9 }, PageRanges.Parse("1-3, 5, 8-", 10));
        // Format sorts its input, merges runs of consecutive pages and writes them 1-based with an
        // en dash.
        Assert.Equal("1–3, 5, 8–10", PageRange.Format(new[] { 9, 8, 7, 4, 2, 1, 0 }));
    }

    [Fact]
    public void ReversedRangesDashesAndRepeatsAreReadAndBadListsRefused()
    {
        string err;
        // Written order is kept, repeats dropped, "5 – 3" read as 3–5.
        Assert.Equal(new[] { 5, 2, 3, 4 }, PageRange.Parse("6; 5 – 3, 4", 6, out err));
        Assert.Null(err);
        // Page 12 is past the 10 pages, so the whole list is refused and the error names the page.
        Assert.Null(PageRange.Parse("2, 12", 10, out err));
        Assert.Contains("12", err);
        // A range with two dashes is refused.
        Assert.Null(PageRange.Parse("1-2-3", 10, out err));
        Assert.NotNull(err);
        Assert.Null(PageRanges.Parse(" , ", 10));
        Assert.Null(PageRanges.Parse("a", 10));
    }
}
