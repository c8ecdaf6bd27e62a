/*
 * Tests Options.Parse: reading the file, start page and swap flag, handling a page value that is
 * missing or invalid, and choosing among several bare arguments.
 */
namespace BrontoPDF.Tests;

public class OptionsTests
{
    [Fact]
    public void ParsesFilePageAndSwap()
    {
        var o = Options.Parse(["slides.pdf", "-p", "3", "--swap"]);
        Assert.Equal(("slides.pdf", 3, true), (o.File, o.StartPage, o.Swap));
    }

    [Theory]
    [InlineData("--page", "b.pdf")]   // not a number: consumed, so it is no file either
    [InlineData("-P", "0")]           // not positive
    [InlineData("-p", null)]          // missing
    public void InvalidPageIsConsumedAndKeepsPageOne(string option, string? value)
    {
        // The null row passes the option alone, so the page value is missing.
        var o = Options.Parse(value is null ? [option] : [option, value]);
        // In the first row "b.pdf" is taken as the page value, so File stays null.
        Assert.Equal((null, 1), (o.File, o.StartPage));
    }

    [Fact]
    public void LastBareArgumentWinsAndUnknownOptionsAreIgnored()
    {
        // Unknown options are skipped, and "b.pdf" replaces "a.pdf" as the file.
        var o = Options.Parse(["a.pdf", "--fast", "-x", "b.pdf"]);
        Assert.Equal(("b.pdf", 1, false), (o.File, o.StartPage, o.Swap));
    }
}
