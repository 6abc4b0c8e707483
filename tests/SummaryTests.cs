/*
 * Tests the compare-chart and mutual-equation endpoints, and how the lab's QC rules filter which
 * systems appear on the chart. Chart builds the shared request for provider 102477, plan P2024001
 * and item 1001, varying only the date. The rule test changes the shared IQC settings and resets
 * both lists to empty in finally, so later tests see no rules even if an assert fails.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class SummaryTests
    {
        private static object Chart(string date) => new { PROVIDER = "102477", PLAN_NO = "P2024001", ITEM_ID = "1001", QC_DATE = date, LOT_SUB_NO = "45802|45803" };

        [Fact]
        public void ChartPointLab_ValidatesEachSystem()
        {
            // With no rules set, systems from all three labs are returned and msg is empty.
            var chart = Api.Post("/api/YDYCompare/GetChartPointLab", Chart("2024-04-06"));
            Assert.Equal(3, chart["data"].Count());
            Assert.Equal(3, chart["submitlab"].Count());
            Assert.Equal("", (string)chart["msg"]);
            // A date with no qualifying data yields a message naming that date.
            Assert.Equal("2024-04-09当天没有符合条件的连线！", (string)Api.Post("/api/YDYCompare/GetChartPointLab", Chart("2024-04-09"))["msg"]);
            Assert.Equal("验证失败", (string)Api.Post("/api/YDYCompare/GetChartPointLab", new { User_Token = "x" })["msg"]);
        }

        [Fact]
        public void ChartPointLab_CallersFailingSystemGivesReason()
        {
            try
            {
                // 分析批(FXP)设置不作质控规则用
                Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[]", ItemInfoFxp = "[{\"HR_TYPE\":\"IQC_QCTIMES_DAY\",\"HR_VALUE\":\"3\"}]" });
                Assert.Equal(3, Api.Post("/api/YDYCompare/GetChartPointLab", Chart("2024-04-06"))["data"].Count());
                // 近2天CV限2%：102477的45802为(4.9,5.1)×2天，CV 2.31%；102478为CV 1.69%
                Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[{\"HR_TYPE\":\"IQC_JMDPG_CV\",\"HR_VALUE\":\"2\"},{\"HR_TYPE\":\"IQC_JMDPG_NUM\",\"HR_VALUE\":\"2\"}]", ItemInfoFxp = "[]" });
                var chart = Api.Post("/api/YDYCompare/GetChartPointLab", Chart("2024-04-06"));
                // Only 102478 remains in data, and msg gives the reason for the calling lab
                // 102477.
                Assert.Equal("102478", (string)Assert.Single(chart["data"])["LAB_NO"]);
                Assert.Equal("102477近2天批号45802的CV超过2%！", (string)chart["msg"]);
                Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[{\"HR_TYPE\":\"IQC_QCTIMES_DAY\",\"HR_VALUE\":\"3\"}]", ItemInfoFxp = "[]" });
                // A daily count of 3 fails for 102477, whose day has two runs.
                Assert.Equal("102477当天质控次数不足3次！", (string)Api.Post("/api/YDYCompare/GetChartPointLab", Chart("2024-04-06"))["msg"]);
            }
            finally
            {
                // Both lists are emptied so other tests run without rules.
                Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[]", ItemInfoFxp = "[]" });
            }
        }

        [Fact]
        public void MutualEquation_BetweenTwoLabs()
        {
            CompareTests.SampleResults();
            // The _X fields name the second lab's system (102478), paired with 102477's system.
            // Both are in group G1.
            var body = new { PROVIDER = "102477", ITEM_ID = "1001", PLAN_NO = "P2024001", INSTR_ID = "I0061", REA_ID = "R001", QC_DATE = "2024-04-06", LOT_SUB_NO = "45802|45803", GROUP_NO = "G1", INSTR_SN = "", LAB_NO_X = "102478", INSTR_ID_X = "I0078", REA_ID_X = "R002", GROUP_NO_X = "G1", INSTR_SN_X = "" };
            var res = Api.Post("/api/YDYCompare/GetFangChengZgl", body);
            // Coefficients come back as strings, with the slope in item1 and the intercept in
            // item2.
            Assert.Equal("1.1", (string)res["data"][0]["item1"]); // 102478 = 1.1×102477 + 2
            Assert.Equal("2", (string)res["data"][0]["item2"]);
            var earlier = JObject.FromObject(body);
            earlier["QC_DATE"] = "2024-04-05"; // 两实验室都用所给的日期
            Assert.Equal("102477在2024-04-05没有质控数据！", (string)Api.Post("/api/YDYCompare/GetFangChengZgl", earlier)["msg"]);
            // 两实验室的样本不同时按样本号对应
            Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = "P2024001", ItemInfo = "1001", ybdata = "[{\"YBNO\":\"YB02\",\"RESULT\":8.6},{\"YBNO\":\"YB03\",\"RESULT\":11.9},{\"YBNO\":\"YB04\",\"RESULT\":15.2}]" }, Api.Uno478, "102478");
            Assert.Equal("1.1", (string)Api.Post("/api/YDYCompare/GetFangChengZgl", body)["data"][0]["item1"]);
            // Restores the seeded sample results for later tests.
            CompareTests.SampleResults();
            var missing = Api.Post("/api/YDYCompare/GetFangChengZgl", new { PROVIDER = "102477", ITEM_ID = "1001", PLAN_NO = "P2024001", INSTR_ID = "I0061", REA_ID = "R001", QC_DATE = "2024-04-06", LOT_SUB_NO = "45802|45803", GROUP_NO = "G1", LAB_NO_X = "102479", INSTR_ID_X = "I0085", REA_ID_X = "R003", GROUP_NO_X = "G1" });
            // status "0" marks failure, and msg names the lab lacking patient results.
            Assert.Equal("0", (string)missing["status"]);
            Assert.Equal("102479没有病人样本结果！", (string)missing["msg"]);
        }
    }
}
