/*
 * Writes the two sample sheets through SampleDataWriter and checks the layout the detection tests
 * depend on. Sheet 1 has a title, a header from row 3, date-formatted numeric times down to row
 * 51,845 and three summary rows. Sheet 2 holds dates and times as '@' text within A1:G4321.
 * Afterwards the writer must leave Excel in automatic calculation (-4105) with screen updating on.
 */
using System;
using FenvoNo.ExcelIO;
using Xunit;

namespace FenvoNo.Tests
{
    public class SampleDataTests
    {
        [Fact]
        public void WriteSamplesWritesBothSheets()
        {
            var app = TestSupport.NewExcel();
            SampleDataWriter.WriteSamples();

            var wb = app.ActiveWorkbook;
            var ws1 = wb.Worksheets["WB_样例1_多行表头"];
            Assert.StartsWith("R-8801", (string)ws1.Range["A1"].Value2);
            Assert.Equal("Timestamp", ws1.Range["A3"].Value2);
            Assert.Equal("kPa", ws1.Range["B5"].Value2);
            Assert.IsType<double>(ws1.Range["A6"].Value2);
            Assert.Equal("yyyy/mm/dd hh:mm:ss", ws1.Range["A51845"].NumberFormat);
            Assert.IsType<double>(ws1.Range["C51845"].Value2);
            Assert.Equal("平均", ws1.Range["A51846"].Value2);
            Assert.Equal("最小", ws1.Range["A51848"].Value2);
            Assert.Null(ws1.Range["A51849"].Value2);

            var ws2 = wb.Worksheets["WB_样例2_单位在列名"];
            Assert.Equal("反应器压力(kPa)", ws2.Range["C1"].Value2);
            Assert.Equal("@", ws2.Range["A2"].NumberFormat);
            Assert.Matches(@"^\d{4}/\d{2}/\d{2}$", (string)ws2.Range["A2"].Value2);
            Assert.Matches(@"^\d{2}:\d{2}:\d{2}$", (string)ws2.Range["B2"].Value2);
            Assert.Equal("$A$1:$G$4321", ws2.UsedRange.Address);
            Assert.Equal(-4105, app.Calculation);
            Assert.True(app.ScreenUpdating);
        }
    }
}
