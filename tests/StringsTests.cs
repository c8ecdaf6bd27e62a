/*
 * Tests Strings: the text given for missing keys, filling placeholders by name, and the column
 * layout of the help text.
 */
namespace BrontoPDF.Tests;

public class StringsTests
{
    [Fact]
    public void KeyTheTableLacksGivesTheKeyInBrackets()
    {
        Assert.Equal("[console.nothing]", Strings.Get("console.nothing"));
        // A key that names an object, not a text, is missing too.
        Assert.Equal("[buttons.Laser]", Strings.Get("buttons.Laser"));
    }

    [Fact]
    public void FormatFillsNamedPlaceholders()
        => Assert.Equal("3 / 12", Strings.Format("console.counter", ("total", 12), ("n", 3)));

    [Fact]
    public void HelpTextGivesOneLinePerEntryWithActionsInOneColumn()
    {
        var lines = Strings.HelpText().Split('\n');
        Assert.Equal(15, lines.Length);
        Assert.All(lines, line =>
        {
            // The actions start in column 34, after a space in column 33.
            Assert.Equal(' ', line[32]);
            Assert.NotEqual(' ', line[33]);
        });
    }
}
