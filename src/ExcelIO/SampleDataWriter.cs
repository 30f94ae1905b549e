/*
 * Builds two test worksheets of simulated plant data in the active Excel workbook through
 * Excel-DNA's COM application object, creating a workbook if none is open. WriteSamples turns off
 * screen updating and automatic calculation, runs both sheet writers with a start time three days
 * before today, and sets calculation back to automatic in a finally block even when writing
 * throws. Each writer adds a sheet through AddSheet, fills an object array from the SampleSignals
 * functions and writes it with one Value2 assignment.
 */
using System;
using System.Globalization;
using ExcelDna.Integration;
using FenvoNo.Detection;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// Writes sample data into the workbook for functional testing.
    /// </summary>
    public static class SampleDataWriter
    {
        public static void WriteSamples()
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = app.ActiveWorkbook;
            if (wb == null) wb = app.Workbooks.Add();
            app.ScreenUpdating = false;
            app.Calculation = -4135; // manual
            try
            {
                DateTime baseTime = DateTime.Today.AddDays(-3);
                WriteMultiHeaderSample(wb, baseTime);  // 样例1：多行表头
                WriteUnitInNameSample(wb, baseTime);   // 样例2：单位在列名（隔分钟）
            }
            finally
            {
                app.Calculation = -4105; // automatic
                app.ScreenUpdating = true;
            }
        }

        private static dynamic AddSheet(dynamic wb, string name)
        {
            // The new sheet goes after the current last sheet.
            dynamic sheet = wb.Worksheets[wb.Worksheets.Count];
            dynamic ws = wb.Worksheets.Add(After: sheet);
            try { ws.Name = name; }
            catch { ws.Name = name + "_" + DateTime.Now.ToString("HHmmss"); }
            return ws;
        }

        private static void WriteMultiHeaderSample(dynamic wb, DateTime baseTime)
        {
            dynamic ws = AddSheet(wb, "WB_样例1_多行表头");
            ws.Range["A1"].Value2 = "R-8801 反应器 历史数据导出（FenvoNo 测试样例，模拟数据）";
            ws.Range["A1"].Font.Bold = true;

            // 多行表头 A3:E5
            object[,] headers = {
                {"Timestamp", "PIC-1001.PV", "TIC-1002.PV", "LIC-1003.PV", "FIC-1004.PV"},
                {"", "反应器压力", "反应器温度", "分离罐液位", "进料流量"},
                {"", "kPa", "℃", "%", "t/h"}
            };
            ws.Range["A3:E5"].Value2 = headers;
            ws.Range["A3:E5"].Font.Bold = true;

            // 数据：5 秒一点，3 天 = 51840 点，加特殊行
            int rows = 51840;
            // Three extra rows hold the average, maximum and minimum summary lines below the
            // samples.
            object[,] data = new object[rows + 3, 5];
            double sumP = 0, sumT = 0, sumF = 0;
            for (int i = 0; i < rows; i++)
            {
                // Elapsed hours for a 5-second step, e.g. i = 720 gives 3600 s, so 1.0 hour.
                double tHours = i * 5.0 / 3600.0;
                data[i, 0] = baseTime.AddSeconds(i * 5).ToOADate();
                double p = SampleSignals.Pressure(tHours);
                double t = SampleSignals.Temperature(tHours);
                double l = SampleSignals.Level(tHours);
                double f = SampleSignals.Flow(tHours);
                sumP += p; sumT += t; sumF += f;
                // Text and blank cells are injected at fixed periods, e.g. "Bad" pressure at i =
                // 123 and 8042, and empty flow at i = 77 and 5080.
                data[i, 1] = i % 7919 == 123 ? "Bad" : (object)Math.Round(p, 1);
                data[i, 2] = Math.Round(t, 2);
                data[i, 3] = double.IsNaN(l) ? "I/O Timeout" : (object)Math.Round(l, 2);
                data[i, 4] = i % 5003 == 77 ? null : (object)Math.Round(f, 3);
            }
            // The average row leaves the level column empty, while the maximum and minimum rows
            // use fixed constants rather than values from the data.
            data[rows, 0] = "平均"; data[rows, 1] = Math.Round(sumP / rows, 1); data[rows, 2] = Math.Round(sumT / rows, 2); data[rows, 4] = Math.Round(sumF / rows, 3);
            data[rows + 1, 0] = "最大"; data[rows + 1, 1] = 1950.0; data[rows + 1, 2] = 312.5;
            data[rows + 2, 0] = "最小"; data[rows + 2, 1] = 1620.0; data[rows + 2, 2] = 276.0;

            // Samples fill sheet rows 6 to 51845, and the write range runs three rows further to
            // hold the summary lines.
            int dataStart = 6, dataEnd = dataStart + rows - 1; // 行号（1 起），表头在 3-5 行
            // The date format covers only the sample rows, so the summary labels stay plain text.
            ws.Range["A" + dataStart + ":A" + dataEnd].NumberFormat = "yyyy/mm/dd hh:mm:ss";
            ws.Range["A" + dataStart + ":E" + (dataEnd + 3)].Value2 = data;
            ws.Columns["A:E"].AutoFit();
            ws.Range["B6"].Select();
        }

        private static void WriteUnitInNameSample(dynamic wb, DateTime baseTime)
        {
            dynamic ws = AddSheet(wb, "WB_样例2_单位在列名");
            int rows = 4320; // 足量
            object[,] data = new object[rows + 1, 7];
            data[0, 0] = "日期"; data[0, 1] = "时间";
            data[0, 2] = "反应器压力(kPa)"; data[0, 3] = "出口温度[℃]";
            data[0, 4] = "FI-2001 t/h"; data[0, 5] = "分离罐液位 %"; data[0, 6] = "备注";
            for (int i = 0; i < rows; i++)
            {
                // One sample per minute, so 4320 rows span three days; i = 90 gives 1.5 hours.
                double tHours = i / 60.0;
                DateTime dt = baseTime.AddMinutes(i);
                data[i + 1, 0] = dt.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                data[i + 1, 1] = dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                // 列①爆炸陷阱：千分位 + kPa
                data[i + 1, 2] = SampleSignals.Pressure(tHours).ToString("#,##0.0", CultureInfo.InvariantCulture);
                data[i + 1, 3] = Math.Round(SampleSignals.Temperature(tHours), 2);
                data[i + 1, 4] = Math.Round(SampleSignals.Flow(tHours), 3);
                double l = SampleSignals.Level(tHours);
                data[i + 1, 5] = double.IsNaN(l) ? "Shutdown" : (object)Math.Round(l, 2);
                // Remarks appear only at minutes 2640 and 2760, which is 44 and 46 hours after the
                // start.
                data[i + 1, 6] = i == 2760 ? "温度超限，降负荷" : (i == 2640 ? "切换进料 A→B" : null);
            }
            // Setting text format before writing keeps Excel from converting these strings, header
            // row included, into dates or numbers.
            ws.Range["A1:C" + (rows + 1)].NumberFormat = "@"; // 日期/时间/压力列为文本
            // 写数据（从第 1 行，带表头）
            ws.Range["A1:G" + (rows + 1)].Value2 = data;
            ws.Range["A1:G1"].Font.Bold = true;
            ws.Columns["A:G"].AutoFit();
        }
    }
}
