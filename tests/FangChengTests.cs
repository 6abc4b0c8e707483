/*
 * Tests chart lines and conversion equations on the sample plan. It covers live lines with their
 * equations, the report variant, how the daily IQC-count setting changes a line's verdict, saving
 * equations over a date range per provider, and reading stored versus live equations for one
 * system. Chart builds the shared request body for one date, with the two sub-lots joined by '|'.
 * The expected equations follow from the sample data, where 102478 equals the reference times 1.1
 * plus 2; the test that changes settings resets them in finally.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class FangChengTests
    {
        private static object Chart(string date) => new { PROVIDER = "102477", PLAN_NO = "P2024001", ITEM_ID = "1001", QC_DATE = date, LOT_SUB_NO = "45802|45803", GROUP_NO = "G1" };

        [Fact]
        public void ChartLines_WithEquations()
        {
            var chart = Api.Post("/api/YDYCompare/GetChartPointLabNew", Chart("2024-04-06"));
            // 1/1.1 = 0.90909 and −2/1.1 = −1.81818, printed with four decimals.
            Assert.Equal("0.9091X-1.8182", (string)chart["data"].Single(l => (string)l["LAB_NO"] == "102478")["fangcheng"]); // 102478 = 参考×1.1+2
            // sysnums comes back as text.
            Assert.Equal("3", (string)chart["sysnums"]);
            Assert.Empty(chart["fangchengmsg"]);
            // For a date without QC, the chart endpoint still answers status "1" with no lines.
            var none = Api.Post("/api/YDYCompare/GetChartPointLabNew", Chart("2024-04-08"));
            Assert.Equal("1", (string)none["status"]);
            Assert.Empty(none["data"]);
            var report = Api.Post("/api/YDYCompare/GetChartPointLabNewReport", Chart("2024-04-06"));
            // The report's first line carries the identity equation.
            Assert.Equal("1X+0", (string)report["data"][0]["fangcheng"]);
            // Without QC the report endpoint fails with status "0", unlike the chart endpoint.
            Assert.Equal("0", (string)Api.Post("/api/YDYCompare/GetChartPointLabNewReport", Chart("2024-04-08"))["status"]);
        }

        [Fact]
        public void ChartLines_IqcBelowSettingsIsReported()
        {
            // Requires three QC runs per day; the expected message shows that sub-lot 45802 has
            // fewer on this date, so the verdict turns to N.
            Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[{\"HR_TYPE\":\"IQC_QCTIMES_DAY\",\"HR_VALUE\":\"3\"}]", ItemInfoFxp = "[]" });
            try
            {
                var report = Api.Post("/api/YDYCompare/GetChartPointLabNewReport", Chart("2024-04-06"));
                // fangchengmsg is nested, and this takes the first verdict of the first entry.
                var verdict = report["fangchengmsg"][0][0];
                Assert.Equal("N", (string)verdict["isok"]);
                Assert.Equal("批号45802当天质控次数不足3次", (string)verdict["LINE_DATE_MSG"][0]["erriqc"]);
                // 设置值不是数字时连线出错：应答仍是JSON，带出错信息
                Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[{\"HR_TYPE\":\"IQC_QCTIMES_DAY\",\"HR_VALUE\":\"x\"}]", ItemInfoFxp = "[]" });
                report = Api.Post("/api/YDYCompare/GetChartPointLabNewReport", Chart("2024-04-06"));
                Assert.Empty(Assert.IsType<JArray>(report["data"]));
                Assert.NotEmpty((string)report["msg"]);
            }
            finally
            {
                // Empty ItemInfo restores the default settings for the tests that follow, even
                // when an assertion above fails.
                Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[]", ItemInfoFxp = "[]" });
            }
        }

        [Fact]
        public void AllItemEquations_SavedAndShown()
        {
            // 其他提供者（102478）同一天的方程不受影响
            Api.Post("/api/YDYCompare/calcFangCheng", new { PROVIDER = "102478", QCDATE = "2024-04-06" }, Api.Uno478, "102478");
            // 04-04没有质控，04-05只有102479有质控（参考实验室没有）
            Assert.Equal("1", (string)Api.Post("/api/YDYCompare/GetAllLabSystemFangChengAllItem", new { PROVIDER = "102477", startdate = "2024-04-04", enddate = "2024-04-07" })["status"]);
            // The range starts on a day with no QC at all, so 102479 gets rows for three dates
            // only, newest first.
            var shown = Api.Post("/api/YDYCompare/showAllLabSystemFangCheng", new { PROVIDER = "102477", startdate = "2024-04-04", enddate = "2024-04-07" })["data"];
            var rows = shown.Where(r => (string)r["LAB_NO"] == "102479").ToArray();
            Assert.Equal(new[] { "2024-04-07", "2024-04-06", "2024-04-05" }, rows.Select(r => (string)r["QC_DATE"]));
            // The oldest of these rows carries the reference-lab error.
            Assert.Equal("2024-04-05参考实验室没有质控数据", (string)rows[2]["ErrMsg"]);
            var row = rows[0];
            // Slope is text rounded to four decimals.
            Assert.Equal("1.0526", (string)row["Slope"]);
            Assert.Equal("西门子Atellica", (string)row["INSTR_CNAME"]);
            // Provider 102478's equation, computed at the start, is still there after 102477's
            // range was calculated.
            Assert.NotEmpty(Api.Post("/api/YDYCompare/GetAllLabSystemFangCheng", new { PROVIDER = "102478", startdate = "2024-04-06", enddate = "2024-04-06" }, Api.Uno478, "102478")["data"]);
        }

        [Fact]
        public void CalcAndCheck_StoredByDate()
        {
            // calcFangCheng stores equations for one date, and CheckQCData stores the outcome of
            // checking another date.
            Api.Post("/api/YDYCompare/calcFangCheng", new { PROVIDER = "102477", QCDATE = "2025-06-16" });
            Api.Post("/api/YDYCompare/CheckQCData", new { PROVIDER = "102477", QCDATE = "2025-06-18" });
            var rows = Api.Post("/api/YDYCompare/GetAllLabSystemFangCheng", new { PROVIDER = "102477", startdate = "2025-06-16", enddate = "2025-06-18", itemid = "1001", instrid = "I0078", groupno = "", reaid = "", instrsn = "" })["data"];
            // The middle day of the range has no row at all.
            Assert.Equal(new[] { "0.9091", "" }, rows.Select(r => (string)r["Slope"])); // 只算所给的日期
            Assert.Equal("2025-06-18没有做质控", (string)rows[1]["ErrMsg"]);
            // getallfangcheng without the group, reagent and serial filters returns exactly the
            // same rows.
            Assert.Equal(rows.ToString(), Api.Post("/api/YDYCompare/getallfangcheng", new { PROVIDER = "102477", startdate = "2025-06-16", enddate = "2025-06-18", itemid = "1001", instrid = "I0078" })["data"].ToString());
            Assert.Equal("验证失败", (string)Api.Post("/api/YDYCompare/calcFangCheng", new { User_Token = "x" })["msg"]);
        }

        [Fact]
        public void SystemEquation_StoredAndLive()
        {
            Api.Post("/api/YDYCompare/calcFangCheng", new { PROVIDER = "102477", QCDATE = "2025-06-16" });
            var sys = new { ITEM_ID = "1001", INSTR_ID = "I0078", REA_ID = "R002", QC_DATE = "2025-06-16", PLAN_NO = "P2024001", LOT_SUB_NO = "45802|45803" };
            // GetFangCheng returns the stored parts, here the intercept as text.
            Assert.Equal("-1.8182", (string)Api.Post("/api/YDYCompare/GetFangCheng", sys, Api.Uno478, "102478")["data"][0]["Intercept"]);
            // GetFangCheng202506 returns the joined equation text instead.
            Assert.Equal("0.9091X-1.8182", (string)Api.Post("/api/YDYCompare/GetFangCheng202506", sys, Api.Uno478, "102478")["data"][0]["fangcheng"]);
            var noIqc = new { ITEM_ID = "1001", INSTR_ID = "I0078", REA_ID = "R002", QC_DATE = "2025-06-19", PLAN_NO = "P2024001", LOT_SUB_NO = "45802|45803" };
            // For a date with no QC, both endpoints fail with the same message.
            Assert.Equal("2025-06-19没有换算方程！", (string)Api.Post("/api/YDYCompare/GetFangCheng", noIqc, Api.Uno478, "102478")["msg"]);
            Assert.Equal("2025-06-19没有换算方程！", (string)Api.Post("/api/YDYCompare/GetFangCheng202506", noIqc, Api.Uno478, "102478")["msg"]);
        }
    }
}
