using Xunit;
namespace XEX26.Gui.Tests;
public class MainFormTests
{
    [Fact]
    public void Starts()
    {
        using var form = new MainForm([]);
        Assert.Equal("XEX26", form.Text);
    }
}
