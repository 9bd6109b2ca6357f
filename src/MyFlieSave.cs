/*
 * Records frequency and current measurements in an Excel workbook driven through Office interop,
 * and appends raw readings to two text logs. The Excel part keeps one hidden Excel instance, its
 * workbook and one worksheet in static fields. InitializeExcel opens or creates the workbook next
 * to the executable and prepares a sheet with a header row. AddExcelData appends rows, and
 * FinalizeExcel saves, charts the region around the current peak and shuts Excel down. The data
 * methods throw until initialization has run, so calls must follow that order; the text-log
 * methods work apart from Excel.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
namespace WindowsFormsApp1
{ 
    public class MyFlieSave
{
        /// <summary>
        /// Relative paths, so the two text logs resolve against the process's current working
        /// directory, unlike the workbook path below, which is anchored to the application base
        /// directory.
        /// </summary>
        private static string UartDataFliePath = "UartDataFlie.txt";
        private static string FreANDCurFliePath = "FrequentAndCurrent_FliePath.txt";

        // 修改为相对路径方式
        private static readonly string FilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "频率电流数据.xlsx");
        /// <summary>
        /// Shared Excel state, set by InitializeExcel and released and nulled by FinalizeExcel;
        /// isInitialized guards the public Excel methods and is cleared only at the end of
        /// FinalizeExcel.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application excelApp;
        private static Microsoft.Office.Interop.Excel.Workbook workbook;
        private static Microsoft.Office.Interop.Excel.Worksheet dataSheet;
        private static bool isInitialized = false;
        /// <summary>
        /// Empties the current sheet back to only its header row, which also removes the orange and
        /// red fills CreateChart applies. Needs dataSheet set; any failure is shown to the user and
        /// rethrown, so InitializeExcel's fallback below can react to it.
        /// </summary>
        public static void DeleteAllData()
        {
            if (dataSheet == null)
                throw new InvalidOperationException("Excel未初始化");
            try
            {
                // 1. 删除图表对象（避免写入冲突）
                ChartObjects chartObjects = null;
                // ChartObjects is released in the finally even if a deletion throws partway
                // through the loop.
                try
                {
                    chartObjects = (ChartObjects)dataSheet.ChartObjects();
                    foreach (ChartObject chartObject in chartObjects)
                    {
                        chartObject.Delete(); // 彻底删除图表
                    }
                }
                finally
                {
                    ReleaseComObject(chartObjects);
                }
                // 2. 清除所有单元格内容和格式
                Microsoft.Office.Interop.Excel.Range usedRange = null;
                try
                {
                    usedRange = dataSheet.UsedRange;
                    usedRange.ClearContents(); // 清空数值
                    usedRange.ClearFormats();  // 清空格式
                }
                finally
                {
                    ReleaseComObject(usedRange);
                }
                // 重置为表头
                dataSheet.Cells[1, 1] = "频率(Hz)";
                // Row 1 is rewritten because ClearContents also erased the header; the Save that
                // follows persists the emptied sheet.
                dataSheet.Cells[1, 2] = "电流(mA)";
                // 保存更改
                workbook.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除所有数据时出错：" + ex.Message);
                throw;
            }
        }
        // 初始化或创建Excel文件
        public static void InitializeExcel(string name)
        {
            // A second call while initialized returns at once, so the name argument is ignored
            // until FinalizeExcel has reset the flag.
            if (isInitialized) return;
            // 创建Excel应用程序实例
            excelApp = new Microsoft.Office.Interop.Excel.Application();
            // With alerts off, Excel shows no prompts for the SaveAs overwrite or the sheet
            // deletion below.
            excelApp.Visible = false;
            excelApp.DisplayAlerts = false;
            // 检查文件是否存在
            bool fileExists = File.Exists(FilePath);
            // 设置初始化标志
            isInitialized = true;
            // The flag is set before this try so that, if anything below fails, FinalizeExcel in
            // the catch passes its guard and actually releases the Excel instance.
            try
            {
                if (fileExists)
                {
                    // 打开现有文件
                    workbook = excelApp.Workbooks.Open(FilePath);
                    // 查找指定名称的工作表
                    try
                    {
                        // Indexing Sheets by a missing name throws, and DeleteAllData rethrows its
                        // own errors, so either case lands in the catch below.
                        dataSheet = workbook.Sheets[name] as Microsoft.Office.Interop.Excel.Worksheet;
                        DeleteAllData();
                    }
                    catch
                    {
                        // 如果没找到，创建新工作表
                        Microsoft.Office.Interop.Excel.Worksheet oldSheet = dataSheet;
                        // oldSheet is the sheet found above when only DeleteAllData failed, and
                        // null when the name lookup itself threw, since dataSheet starts null and
                        // FinalizeExcel resets it.
                        dataSheet = workbook.Sheets.Add() as Microsoft.Office.Interop.Excel.Worksheet;
                        // 清空失败的同名旧表先删除，新表才能使用该名称
                        oldSheet?.Delete();
                        dataSheet.Name = name;
                    }
                }
                else
                {
                    // 创建新文件
                    workbook = excelApp.Workbooks.Add();
                    // A new workbook already has its default sheets; this adds one more and names
                    // it rather than renaming an existing one.
                    dataSheet = workbook.Sheets.Add() as Microsoft.Office.Interop.Excel.Worksheet;
                    dataSheet.Name = name;
                }
                // 写入表头
                dataSheet.Cells[1, 1] = "频率(Hz)";
                // Headers are written on both paths, even after DeleteAllData already wrote them,
                // and the SaveAs that follows creates the file on first run or rewrites it in
                // place.
                dataSheet.Cells[1, 2] = "电流(mA)";
                // 安全保存文件（不会弹出保存对话框）
                workbook.SaveAs(FilePath, AccessMode: XlSaveAsAccessMode.xlNoChange);
            }
            catch
            {
                // 发生错误时，清理并退出
                FinalizeExcel(0);
                // Passing 0 as the step narrows any chart made during this cleanup to the peak
                // frequency; the original exception is then rethrown to the caller.
                throw;
            }
        }
        // 添加数据并实时追加保存
        public static void AddExcelData(double current, double frequency)
        {
            // Note the argument order: current comes first but goes to column B, frequency to
            // column A. End(xlUp) from the sheet's bottom row lands on the last filled cell of
            // column A: with only the header that is row 1, so nextRow is 2; after five data rows
            // it is 7. Rows reach disk only at the next Save, in FinalizeExcel or DeleteAllData.
            if (!isInitialized || dataSheet == null)
                throw new InvalidOperationException("Excel未初始化");
            // 找到下一个空行
            int nextRow = dataSheet.Cells[dataSheet.Rows.Count, 1].End[XlDirection.xlUp].Row + 1;
            // 写入数据
            dataSheet.Cells[nextRow, 1] = frequency; // 频率在第一列
            dataSheet.Cells[nextRow, 2] = current;   // 电流在第二列
        }
        // 创建图表
        public static int CreateChart(int FrequencyRangeStep)
        {
            // Highlights and charts the rows whose frequency lies within FrequencyRangeStep of the
            // frequency at peak current, and returns that peak frequency as an int, or -1 when
            // there are no data rows. Column A must be in ascending order, because the window
            // bounds are found with approximate Match.
            if (!isInitialized || dataSheet == null)
                throw new InvalidOperationException("请先初始化并添加工作薄");
            int CurMostFre = -1;
            // 获取最后一行
            Microsoft.Office.Interop.Excel.Range lastCell = (Microsoft.Office.Interop.Excel.Range)dataSheet.Cells[dataSheet.Rows.Count, 1].End[XlDirection.xlUp];
            // Both column ranges below end at this last filled row of column A; below 2 means only
            // the header, or nothing, is present.
            int lastRow = lastCell.Row;
            // 如果数据量太少，不创建图表
            if (lastRow < 2)
            {
                // The early return comes before the try whose finally releases the other objects,
                // so lastCell is released here by hand.
                ReleaseComObject(lastCell);
                return -1;
            }
            ChartObjects chartObjects = null;
            ChartObject chartObject = null;
            Microsoft.Office.Interop.Excel.Chart chart = null;
            SeriesCollection seriesCollection = null;
            Series series = null;
            Axis xAxis = null;
            Axis yAxis = null;
            Microsoft.Office.Interop.Excel.Range cur_Column = null;
            Microsoft.Office.Interop.Excel.Range fre_Column = null;
            Microsoft.Office.Interop.Excel.Range dataRange = null;
            Microsoft.Office.Interop.Excel.Range CurMaxRanges = null;
            try
            {

                    try
                    {
                        cur_Column = dataSheet.Range[string.Format("B2:B{0}", lastRow)];
                        fre_Column = dataSheet.Range[string.Format("A2:A{0}", lastRow)];
                        // 找出电流列中的最大值及其所在行
                        // 获取电流列中的最大值
                        object MaxValue = excelApp.WorksheetFunction.Max(cur_Column);
                        // 获取最大值所在的行索引
                        object search = excelApp.WorksheetFunction.Match(MaxValue, cur_Column, 0);
                        // Match with type 0 finds the first exact occurrence of the maximum and
                        // returns its 1-based position inside B2:B{lastRow}; Cells[position] turns
                        // that back into a sheet row. Example: the maximum in the third data value
                        // gives position 3, row 4.
                        int maxRowIndex = cur_Column.Cells[Convert.ToInt32(search)].Row;
                        // 计算区域
                        int fre_CurMost = Convert.ToInt32(dataSheet.Cells[maxRowIndex, 1].Value);
                        // 返回电流最大处的频率
                        CurMostFre = fre_CurMost;
                        // Window is the peak frequency plus and minus the step, floored at 0.
                        // Example: peak at 150 Hz with step 20 gives 130 to 170; peak at 10 gives
                        // 0 to 30. A start below the first frequency starts at row 2.
                        int start_value = Math.Max(0, fre_CurMost - FrequencyRangeStep);
                        int end_value = fre_CurMost + FrequencyRangeStep;
                        int start_row = 2;
                        int end_row = lastRow;

                    try
                    {
                        // Match type 1 returns the position of the largest frequency not above the
                        // value, and +1 maps that position to a sheet row because the range starts
                        // at row 2. Example: frequencies 100, 110 up to 200 in rows 2 to 12 with
                        // window 130 to 170 give start position 4, row 5, and end position 8, row
                        // 9. A start below the first frequency would make Match fail, hence the
                        // explicit test.
                        start_row = start_value < Convert.ToDouble(dataSheet.Cells[2, 1].Value) ? 2 : Convert.ToInt32(excelApp.WorksheetFunction.Match(start_value, fre_Column, 1)) + 1;
                        end_row = Convert.ToInt32(excelApp.WorksheetFunction.Match(end_value, fre_Column, 1)) + 1;

                    }
                    catch 
                    { 
                        // When the end lies below the first frequency, both fall back to row 2,
                        // so only the first data row is highlighted and charted.
                        MessageBox.Show("无法找到对应范围值");
                        start_row = 2;
                        end_row = 2;
                    }


                        // 为拟合区域添加浅橙色底色
                    dataRange = dataSheet.Range[string.Format("A{0}:B{1}", start_row, end_row)];
                        dataRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Orange);

                        // 电流最大值所在行
                    CurMaxRanges = dataSheet.Range[string.Format("A{0}:B{1}", maxRowIndex, maxRowIndex)];
                        // The red fill goes on after the orange one, so the peak row stays red
                        // when it lies inside the window.
                        CurMaxRanges.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Red);
                        // 创建图表
                        chartObjects = (ChartObjects)dataSheet.ChartObjects();
                    // Left, top, width and height in points; this method does not remove earlier
                    // charts, so each call adds another chart at the same spot.
                    chartObject = chartObjects.Add(100, 100, 350, 200);
                        chart = chartObject.Chart;

                        // 设置图表类型为折线图
                        chart.ChartType = XlChartType.xlLine;

                        // 设置图表标题
                        chart.HasTitle = true;
                        chart.ChartTitle.Text = "电流-频率曲线";

                    // 图例不显示
                    chart.HasLegend = false;
                        // 添加数据系列
                        seriesCollection = (SeriesCollection)chart.SeriesCollection();
                        // In a line chart XValues become category labels, so points are evenly
                        // spaced whatever the gaps between frequencies.
                        series = seriesCollection.NewSeries();

                        // 设置X轴数据（频率）
                        series.XValues = dataSheet.Range[string.Format("A{0}:A{1}", start_row, end_row)];

                        // 设置Y轴数据（电流）
                        series.Values = dataSheet.Range[string.Format("B{0}:B{1}", start_row, end_row)];

                        // 设置X轴
                        xAxis = (Axis)chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary);
                        xAxis.HasTitle = true;
                        xAxis.AxisTitle.Text = "频率(Hz)";

                        // 设置Y轴
                        yAxis = (Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                        yAxis.HasTitle = true;
                        yAxis.AxisTitle.Text = "电流(mA)";

                        // Automatic scaling is switched off so the current axis stays fixed; if 0
                        // to 70 cannot be set, 0 to 100 is tried, and a failure there reaches the
                        // outer catch.
                        yAxis.MinimumScaleIsAuto = false;
                        yAxis.MaximumScaleIsAuto = false;
                        try
                        {
                            yAxis.MinimumScale = 0;
                            yAxis.MaximumScale = 70;
                        }
                        catch 
                        {
                            yAxis.MinimumScale = 0;
                            yAxis.MaximumScale = 100;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shown and rethrown; FinalizeExcel catches it, so its return value then
                        // stays -1.
                        MessageBox.Show("生成图表时出错：" + ex.Message);
                        throw;
                    }
            }
            finally
            {
                // 安全释放所有COM对象
                ReleaseComObject(yAxis);
                ReleaseComObject(xAxis);
                ReleaseComObject(series);
                ReleaseComObject(seriesCollection);
                ReleaseComObject(chart);
                ReleaseComObject(chartObject);
                ReleaseComObject(chartObjects);
                ReleaseComObject(CurMaxRanges);
                ReleaseComObject(dataRange);
                ReleaseComObject(fre_Column);
                ReleaseComObject(cur_Column);
                ReleaseComObject(lastCell);
            }
            return CurMostFre;
        }
        // 结束Excel操作
        public static int FinalizeExcel(int FrequencyRangeStep)
        {
            // When not initialized this returns -1 and touches nothing, so a repeated call does
            // nothing.
            if (!isInitialized) return -1;
            int CurMostFre = -1;
            // The first Save stores the data rows even if chart creation then fails; errors here
            // are shown but not rethrown, so cleanup still runs and -1 is returned.
            try
            {
                // 保存并创建图表
                workbook.Save();
                CurMostFre = CreateChart(FrequencyRangeStep); // 保存前先生成图表
            }
            catch (Exception ex)
            {
                MessageBox.Show("结束Excel操作时出错：" + ex.Message);
            }
            finally
            {
                // 确保图表已保存
                try
                {
                    // This second Save is what persists the chart and the highlighting; its errors
                    // are ignored so that releasing Excel always continues.
                    workbook.Save();
                }
                catch { } // 忽略可能的保存错误
                // The fields are nulled here because ReleaseComObject only clears its own
                // parameter, not the caller's variable.
                ReleaseComObject(dataSheet);
                dataSheet = null;
                ReleaseComObject(workbook);
                workbook = null;
                // 关闭Excel
                if (excelApp != null)
                {
                    // 强制退出，不保留任何弹出对话框
                    excelApp.Quit();
                    // Collecting and waiting for finalizers lets leftover interop wrappers, such
                    // as temporaries from chained calls like Cells[...].End, drop their references
                    // so the Excel process can exit.
                    ReleaseComObject(excelApp);
                    // 确保Excel进程被终止
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    excelApp = null;
                }
                // Cleared last, so InitializeExcel can start a fresh session afterwards.
                isInitialized = false;
            }
            return CurMostFre;
        }
        // 辅助方法：释放COM对象
        private static void ReleaseComObject(object obj)
        {
            // Loops until Marshal.ReleaseComObject reports zero, which detaches the wrapper
            // completely: any other variable sharing that wrapper becomes unusable afterwards.
            // Release errors go only to the console.
            if (obj == null) return;
            try
            {
                // 循环释放直到引用计数为0
                while (System.Runtime.InteropServices.Marshal.ReleaseComObject(obj) > 0) { }
            }
            catch (Exception ex)
            {
                // 记录释放失败的日志（可选）
                System.Console.WriteLine($"释放COM对象失败：{ex.Message}");
            }
            finally
            {
                // 标记为已释放
                if (obj != null)
                {
                    GC.SuppressFinalize(obj);
                    // Setting obj to null affects only this method's local copy of the reference.
                    obj = null;
                }
            }
        }
        // 函数：向数据文件写入时间分隔行
        public static void WriteTimeDivideCharToFlies()
        {
            // The time is read once so both logs get an identical separator line; unlike the two
            // writers below, file errors here are not caught and reach the caller.
            DateTime currentTime = DateTime.Now;
            // 写入两个文件
            using (StreamWriter writer = new StreamWriter(FreANDCurFliePath, true))
            {
                writer.WriteLine("--------------" + currentTime.ToString() + "--------------");
            }
            using (StreamWriter writer = new StreamWriter(UartDataFliePath, true))
            {
                writer.WriteLine("--------------" + currentTime.ToString() + "--------------");
            }
        }
        // 函数：获取串口数据写入DATA文件
        public static void WriteFrequentAndCurrentFlie(double FrequentData, double CurrentData)
        {
            // Appends one line per call in the form (frequency,current), reopening the file each
            // time; numbers use the current culture's ToString, and errors go only to the console.
            try
            {
                using (StreamWriter writer = new StreamWriter(FreANDCurFliePath, true))
                {
                    writer.WriteLine("(" + FrequentData.ToString() + "," + CurrentData.ToString() + ")");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("发生错误: " + ex.Message);
            }
        }
        // 函数：获取串口数据写入DATA文件
        public static void WriteAllUartData(double FrequentData, double CurrentData, double PressureData, double PowerData)
        {
            // Appends frequency, current, pressure and power as one comma-separated line to the
            // UART log, with the same open-per-call and console-only error handling.
            try
            {
                using (StreamWriter writer = new StreamWriter(UartDataFliePath, true))
                {
                    writer.WriteLine(FrequentData.ToString() + "," + CurrentData.ToString() + "," + PressureData.ToString() + "," + PowerData.ToString());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("发生错误: " + ex.Message);
            }
        }


    }
}
