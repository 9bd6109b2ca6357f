/*
 * Exercises MyFlieSave through the files it writes: two text logs in the working directory and a
 * workbook beside the test assembly. Since MyFlieSave keeps static state, each test starts from
 * deleted files. The Excel tests run a whole session through Session, which makes Program's calls
 * in the same order while a timer closes and records any message boxes. The workbook is then
 * reopened with EPPlus to check its values, fills and chart series.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using WindowsFormsApp1;
using Xunit;

// MyFlieSave keeps one static session, so all its tests are in this one class and run one after another.
public class MyFlieSaveTests
{
    const string UartLog = "UartDataFlie.txt";
    const string FrequencyLog = "FrequentAndCurrent_FliePath.txt";
    static readonly string Book = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "频率电流数据.xlsx");
    /// <summary>
    /// These are ARGB hex strings in the form EPPlus reports fill colours; Fill gives an empty
    /// string for an unfilled cell.
    /// </summary>
    const string Orange = "FFFFA500", Red = "FFFF0000";
    // The message boxes that the Excel jobs showed.
    readonly List<string> messages = new List<string>();

    public MyFlieSaveTests()
    {
        // The fixed culture makes doubles write and compare as "100.5" on any machine, and
        // deleting the files leaves the logs and the workbook empty for each test.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        File.Delete(UartLog);
        File.Delete(FrequencyLog);
        File.Delete(Book);
    }

    [Fact]
    public void TimeDividerGoesIntoBothLogs()
    {
        MyFlieSave.WriteTimeDivideCharToFlies();

        string[] divider = File.ReadAllLines(UartLog);
        Assert.Single(divider);
        // The divider is a single line: fourteen dashes, some text, then fourteen dashes.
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

    [Fact]
    public void SessionOnNewFileWritesRowsAndChartsTheWindowAroundThePeak()
    {
        // The peak current, 35, is at 120 Hz in row 4; with step 10 the window is 110–130 Hz,
        // which is rows 3–5, so the fills are orange, red, orange and the chart series covers
        // B3:B5.
        Assert.Equal(120, Session("扫频1", 10, 100, 10, 110, 20, 120, 35, 130, 30, 140, 15, 150, 5));

        Assert.Empty(messages);
        using (var package = new ExcelPackage(new FileInfo(Book)))
        {
            var sheet = package.Workbook.Worksheets["扫频1"];
            Assert.Equal(new object[] { "频率(Hz)", 100d, 110d, 120d, 130d, 140d, 150d, null }, Column(sheet, 1, 8));
            Assert.Equal(new object[] { "电流(mA)", 10d, 20d, 35d, 30d, 15d, 5d, null }, Column(sheet, 2, 8));
            Assert.Equal(new[] { "", Orange, Red, Orange, "" }, Enumerable.Range(2, 5).Select(row => Fill(sheet, row)));
            var chart = Assert.IsType<ExcelLineChart>(Assert.Single(sheet.Drawings));
            Assert.Equal("'扫频1'!$B$3:$B$5", chart.Series[0].Series);
            Assert.Equal("'扫频1'!$A$3:$A$5", chart.Series[0].XSeries);
        }
    }

    [Fact]
    public void ReopeningClearsTheSameSheetAndAddsAnother()
    {
        Session("扫频1", 10, 100, 10, 110, 20, 120, 35, 130, 30);

        // Reusing 扫频1 must drop the first session's rows and chart, so row 5 is empty and one
        // drawing remains; the peak, 8, is at 210 Hz, which gives rows 2–4.
        Assert.Equal(210, Session("扫频1", 10, 200, 5, 210, 8, 220, 6));
        // A new name adds a second sheet; with step 0 and one sample, the peak is that sample.
        Assert.Equal(300, Session("扫频2", 0, 300, 12));

        Assert.Empty(messages);

        using (var package = new ExcelPackage(new FileInfo(Book)))
        {
            var first = package.Workbook.Worksheets["扫频1"];
            Assert.Equal(new object[] { "频率(Hz)", 200d, 210d, 220d, null }, Column(first, 1, 5));
            Assert.Equal(new[] { Orange, Red, Orange, "" }, Enumerable.Range(2, 4).Select(row => Fill(first, row)));
            Assert.Single(first.Drawings);
            var second = package.Workbook.Worksheets["扫频2"];
            Assert.Equal(new object[] { "频率(Hz)", 300d, null }, Column(second, 1, 3));
        }
    }

    [Fact]
    public void WindowStartingBelowTheFirstFrequencyStartsAtRowTwo()
    {
        // The peak, 30, is at 110 Hz in row 3, and step 20 gives 90–130 Hz. No frequency is at or
        // below 90, so the window starts at row 2; 130 is absent, so it ends at 120 Hz, row 4.
        Assert.Equal(110, Session("扫频1", 20, 100, 10, 110, 30, 120, 20, 140, 5));

        Assert.Empty(messages);

        using (var package = new ExcelPackage(new FileInfo(Book)))
        {
            var sheet = package.Workbook.Worksheets["扫频1"];
            Assert.Equal(new[] { Orange, Red, Orange, "" }, Enumerable.Range(2, 4).Select(row => Fill(sheet, row)));
            Assert.Equal("'扫频1'!$B$2:$B$4", ((ExcelChart)Assert.Single(sheet.Drawings)).Series[0].Series);
        }
    }

    [Fact]
    public void ExcelCallsOutsideASessionFailAndAnEmptySessionHasNoPeak()
    {
        // Outside a session, the calls that need one throw and FinalizeExcel returns -1; a session
        // with no samples also returns -1.
        Assert.Throws<InvalidOperationException>(() => MyFlieSave.AddExcelData(1, 100));
        Assert.Throws<InvalidOperationException>(() => MyFlieSave.CreateChart(10));
        Assert.Throws<InvalidOperationException>(() => MyFlieSave.DeleteAllData());
        Assert.Equal(-1, MyFlieSave.FinalizeExcel(10));

        Assert.Equal(-1, Session("扫频1", 10));
        Assert.Empty(messages);
    }

    // One session as the program runs it, returning FinalizeExcel's value; the message boxes it shows are
    // noted and closed.
    int Session(string sheet, int step, params double[] frequencyAndCurrent)
    {
        // A Forms timer ticks only while a message loop runs, such as a message box's modal loop,
        // so every 100 ms it closes any box an Excel call has opened.
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                // The list is copied first, since closing a form changes OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Mono's message box keeps its text in this field.
                    messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form));
                    form.Close();
                }
            };
            timer.Start();
            MyFlieSave.InitializeExcel(sheet);
            // The arguments come in frequency, current pairs, and AddExcelData takes the current
            // first.
            for (int i = 0; i < frequencyAndCurrent.Length; i += 2)
                MyFlieSave.AddExcelData(frequencyAndCurrent[i + 1], frequencyAndCurrent[i]);
            return MyFlieSave.FinalizeExcel(step);
        }
    }

    static object[] Column(ExcelWorksheet sheet, int column, int rows) =>
        Enumerable.Range(1, rows).Select(row => sheet.Cells[row, column].Value).ToArray();

    /// <summary>
    /// Rgb is null for a cell with no fill.
    /// </summary>
    static string Fill(ExcelWorksheet sheet, int row) => sheet.Cells[row, 1].Style.Fill.BackgroundColor.Rgb ?? "";
}
