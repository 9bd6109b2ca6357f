using System.Globalization;
using System.IO;
using WindowsFormsApp1;
using Xunit;

// MyFlieSave keeps one static session, so all its tests are in this one class and run one after another.
public class MyFlieSaveTests
{
    const string UartLog = "UartDataFlie.txt";
    const string FrequencyLog = "FrequentAndCurrent_FliePath.txt";

    public MyFlieSaveTests()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        File.Delete(UartLog);
        File.Delete(FrequencyLog);
    }

    [Fact]
    public void TimeDividerGoesIntoBothLogs()
    {
        MyFlieSave.WriteTimeDivideCharToFlies();

        string[] divider = File.ReadAllLines(UartLog);
        Assert.Single(divider);
        Assert.Matches("^-{14}.+-{14}$", divider[0]);
        Assert.Equal(divider, File.ReadAllLines(FrequencyLog));
    }

    [Fact]
    public void FrequencyAndCurrentAreAppended()
    {
        MyFlieSave.WriteFrequentAndCurrentFlie(100.5, 12);
        MyFlieSave.WriteFrequentAndCurrentFlie(110, 20.25);

        Assert.Equal(new[] { "(100.5,12)", "(110,20.25)" }, File.ReadAllLines(FrequencyLog));
    }

    [Fact]
    public void AllUartDataIsAppended()
    {
        MyFlieSave.WriteAllUartData(100.5, 12, 1.5, 30);
        MyFlieSave.WriteAllUartData(110, 20.25, 1.75, 31);

        Assert.Equal(new[] { "100.5,12,1.5,30", "110,20.25,1.75,31" }, File.ReadAllLines(UartLog));
    }
}
