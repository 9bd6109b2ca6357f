// Stand-in for Microsoft Excel and its interop assembly (Microsoft.Office.Interop.Excel), which can't be
// had on this machine. It holds only the members that MyFlieSave calls. The workbook is a real .xlsx file
// that EPPlus 4.5.3.3 reads and writes; Max, Match and End are worked out from the cells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlDirection { xlUp = -4162 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    // The values are Excel's, which EPPlus's eChartType shares.
    public enum XlChartType { xlLine = 4 }
    public enum XlAxisType { xlCategory = 1, xlValue = 2 }
    public enum XlAxisGroup { xlPrimary = 1 }

    public class Application
    {
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunction();
        // The workbooks are held in memory only, so closing leaves nothing to do.
        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename) => new Workbook(new ExcelPackage(new FileInfo(Filename)), Filename);

        // A new workbook has one sheet, Sheet1, as in Excel.
        public Workbook Add()
        {
            var package = new ExcelPackage();
            package.Workbook.Worksheets.Add("Sheet1");
            return new Workbook(package, null);
        }
    }

    public class Workbook
    {
        internal ExcelPackage Package;
        private string path;

        internal Workbook(ExcelPackage package, string path)
        {
            Package = package;
            this.path = path;
            Sheets = new Sheets(this);
        }

        public Sheets Sheets { get; }

        public void Save() => SaveAs(path);

        // EPPlus 4.5.3.3 fails with "Part does not exist" when a package whose last drawing was removed is
        // saved twice, so the package is read back from the file after each save.
        public void SaveAs(string Filename, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange)
        {
            Package.SaveAs(new FileInfo(Filename));
            Package.Dispose();
            Package = new ExcelPackage(new FileInfo(Filename));
            path = Filename;
        }
    }

    public class Sheets
    {
        private readonly Workbook book;

        internal Sheets(Workbook book) { this.book = book; }

        // A sheet that is not there fails, as in Excel.
        public object this[string name]
        {
            get
            {
                if (book.Package.Workbook.Worksheets[name] == null)
                    throw new COMException("Invalid index.");
                return new Worksheet(book, name);
            }
        }

        public Worksheet Add()
        {
            var sheets = book.Package.Workbook.Worksheets;
            int n = sheets.Count + 1;
            while (sheets["Sheet" + n] != null) n++;
            return new Worksheet(book, sheets.Add("Sheet" + n).Name);
        }
    }

    public class Worksheet
    {
        private readonly Workbook book;
        private string name;

        internal Worksheet(Workbook book, string name)
        {
            this.book = book;
            this.name = name;
        }

        // Found by name at each use, since the workbook's package is read again after each save.
        internal ExcelWorksheet Sheet => book.Package.Workbook.Worksheets[name];

        public string Name
        {
            get => name;
            set { Sheet.Name = value; name = value; }
        }

        public Range Cells => new Range(this, 1, 1, ExcelPackage.MaxRows, ExcelPackage.MaxColumns);
        public Range Rows => Cells;
        public Range Range => Cells;

        public Range UsedRange
        {
            get
            {
                var used = Sheet.Dimension;
                return used == null ? new Range(this, 1, 1, 1, 1) : new Range(this, used.Start.Row, used.Start.Column, used.End.Row, used.End.Column);
            }
        }

        public ChartObjects ChartObjects() => new ChartObjects(this);

        public void Delete() => book.Package.Workbook.Worksheets.Delete(name);
    }

    public class Range
    {
        internal readonly Worksheet Sheet;
        internal readonly int Top, Left, Bottom, Right;

        internal Range(Worksheet sheet, int top, int left, int bottom, int right)
        {
            Sheet = sheet;
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        internal ExcelRange Area => Sheet.Sheet.Cells[Top, Left, Bottom, Right];

        public Range Cells => this;
        public int Row => Top;
        // Only called on a sheet's Rows: the number of rows.
        public int Count => Bottom - Top + 1;
        public object Value => Sheet.Sheet.Cells[Top, Left].Value;
        public RangeEnd End => new RangeEnd(this);
        public Interior Interior => new Interior(Area);

        public dynamic this[object row, object column]
        {
            get => Cell(Top + Convert.ToInt32(row) - 1, Left + Convert.ToInt32(column) - 1);
            set => Sheet.Sheet.Cells[Top + Convert.ToInt32(row) - 1, Left + Convert.ToInt32(column) - 1].Value = value;
        }

        // An address such as "B2:B5" on a sheet, or the n-th cell of a one-column range.
        public dynamic this[object index]
        {
            get
            {
                if (index is string address)
                {
                    var cells = new ExcelAddress(address);
                    return new Range(Sheet, cells.Start.Row, cells.Start.Column, cells.End.Row, cells.End.Column);
                }
                return Cell(Top + Convert.ToInt32(index) - 1, Left);
            }
        }

        public void ClearContents() => Area.Value = null;
        public void ClearFormats() => Area.StyleID = 0;

        private Range Cell(int row, int column) => new Range(Sheet, row, column, row, column);
    }

    public class RangeEnd
    {
        private readonly Range from;

        internal RangeEnd(Range from) { this.from = from; }

        // The last filled cell at or above the start in its column, else the cell in row 1.
        public Range this[XlDirection direction]
        {
            get
            {
                var sheet = from.Sheet.Sheet;
                int row = Math.Min(from.Top, sheet.Dimension?.End.Row ?? 1);
                while (row > 1 && sheet.Cells[row, from.Left].Value == null) row--;
                return new Range(from.Sheet, row, from.Left, row, from.Left);
            }
        }
    }

    public class Interior
    {
        private readonly ExcelRange cells;

        internal Interior(ExcelRange cells) { this.cells = cells; }

        // An OLE colour, set as a solid fill.
        public object Color
        {
            set
            {
                cells.Style.Fill.PatternType = ExcelFillStyle.Solid;
                cells.Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromOle(Convert.ToInt32(value)));
            }
        }
    }

    public class WorksheetFunction
    {
        public double Max(Range range) => Numbers(range).Select(cell => cell.Value).DefaultIfEmpty(0).Max();

        // Type 0: the position of the exact value. Type 1: the position of the last value not above it in
        // ascending data. No match fails as in Excel.
        public double Match(object value, Range range, int matchType)
        {
            double target = Convert.ToDouble(value);
            int found = 0;
            foreach (var cell in Numbers(range))
            {
                if (matchType == 0 && cell.Value == target) return cell.Position;
                if (matchType == 1 && cell.Value > target) break;
                if (matchType == 1) found = cell.Position;
            }
            if (found == 0)
                throw new COMException("Unable to get the Match property of the WorksheetFunction class");
            return found;
        }

        // The numbers of a one-column range, with their positions in it.
        private static IEnumerable<(int Position, double Value)> Numbers(Range range)
        {
            var sheet = range.Sheet.Sheet;
            for (int row = range.Top; row <= range.Bottom; row++)
                if (sheet.Cells[row, range.Left].Value is double number)
                    yield return (row - range.Top + 1, number);
        }
    }

    public class ChartObjects : IEnumerable
    {
        private readonly Worksheet sheet;

        internal ChartObjects(Worksheet sheet) { this.sheet = sheet; }

        // A copy, so that charts can be deleted while they are walked.
        public IEnumerator GetEnumerator() =>
            sheet.Sheet.Drawings.OfType<ExcelChart>().Select(chart => new ChartObject(new Chart(sheet, chart))).ToList().GetEnumerator();

        // Position and size are in points.
        public ChartObject Add(double Left, double Top, double Width, double Height) =>
            new ChartObject(new Chart(sheet, null, new[] { Left, Top, Width, Height }.Select(points => (int)(points * 96 / 72)).ToArray()));
    }

    public class ChartObject
    {
        internal ChartObject(Chart chart) { Chart = chart; }

        public Chart Chart { get; }

        public void Delete() => Chart.Drawing.WorkSheet.Drawings.Remove(Chart.Drawing);
    }

    public class Chart
    {
        private readonly Worksheet sheet;
        internal ExcelChart Drawing;
        // Left, top, width and height in pixels.
        private readonly int[] place;

        internal Chart(Worksheet sheet, ExcelChart drawing, int[] place = null)
        {
            this.sheet = sheet;
            Drawing = drawing;
            this.place = place;
        }

        // EPPlus fixes a chart's type when it makes it, so a new chart goes into the sheet when its type is set.
        public XlChartType ChartType
        {
            set
            {
                var drawings = sheet.Sheet.Drawings;
                int n = drawings.Count + 1;
                while (drawings["Chart " + n] != null) n++;
                Drawing = drawings.AddChart("Chart " + n, (eChartType)(int)value);
                Drawing.SetPosition(place[1], place[0]);
                Drawing.SetSize(place[2], place[3]);
            }
        }

        // A title is written once its text is set.
        public bool HasTitle { get; set; }
        public ExcelChartTitle ChartTitle => Drawing.Title;

        public bool HasLegend
        {
            set
            {
                if (value) Drawing.Legend.Add();
                else Drawing.Legend.Remove();
            }
        }

        public SeriesCollection SeriesCollection() => new SeriesCollection(Drawing);

        public Axis Axes(XlAxisType Type, XlAxisGroup AxisGroup) => new Axis(Type == XlAxisType.xlCategory ? Drawing.XAxis : Drawing.YAxis);
    }

    public class SeriesCollection
    {
        private readonly ExcelChart chart;

        internal SeriesCollection(ExcelChart chart) { this.chart = chart; }

        public Series NewSeries() => new Series(chart.Series.Add("", ""));
    }

    public class Series
    {
        private readonly ExcelChartSerie serie;

        internal Series(ExcelChartSerie serie) { this.serie = serie; }

        public object XValues { set => serie.XSeries = ((Range)value).Area.FullAddressAbsolute; }
        public object Values { set => serie.Series = ((Range)value).Area.FullAddressAbsolute; }
    }

    public class Axis
    {
        private readonly ExcelChartAxis axis;

        internal Axis(ExcelChartAxis axis) { this.axis = axis; }

        // A title is written once its text is set.
        public bool HasTitle { get; set; }
        public ExcelChartTitle AxisTitle => axis.Title;
        public bool MinimumScaleIsAuto { set { if (value) axis.MinValue = null; } }
        public bool MaximumScaleIsAuto { set { if (value) axis.MaxValue = null; } }
        public double MinimumScale { set => axis.MinValue = value; }
        public double MaximumScale { set => axis.MaxValue = value; }
    }
}
