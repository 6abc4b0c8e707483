/*
 * Runs comparison, linearity and IQC-range queries on the sample plan, where lab 102478's results
 * and QC values equal the reference lab's times 1.1 plus 2.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class CompareTests
    {
        /// <summary>
        /// 示例计划P2024001中：参考实验室102477的样本结果，102478为其1.1倍加2
        /// </summary>
        public static void SampleResults()
        {
            // The first call saves as the default lab 102477 and the second as 102478, whose
            // values follow y = 1.1x + 2, e.g. 4 gives 6.4 and 12 gives 15.2.
            Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = "P2024001", ItemInfo = "1001", ybdata = "[{\"YBNO\":\"YB01\",\"RESULT\":4},{\"YBNO\":\"YB02\",\"RESULT\":6},{\"YBNO\":\"YB03\",\"RESULT\":9},{\"YBNO\":\"YB04\",\"RESULT\":12}]" });
            Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = "P2024001", ItemInfo = "1001", ybdata = "[{\"YBNO\":\"YB01\",\"RESULT\":6.4},{\"YBNO\":\"YB02\",\"RESULT\":8.6},{\"YBNO\":\"YB03\",\"RESULT\":11.9},{\"YBNO\":\"YB04\",\"RESULT\":15.2}]" }, Api.Uno478, "102478");
        }

        [Fact]
        public void PatientSampleComparison()
        {
            // The results are saved at the start of the test, so they exist whatever order the
            // tests run in.
            SampleResults();
            Assert.Contains(Api.Post("/api/Report/LoadPlanById", new { }, Api.Uno478, "102478")["result"], p => (string)p["PLAN_NO"] == "P2024001");
            Assert.Equal("1001", (string)Api.Post("/api/Report/LoadItemByPlan", new { PLAN_NO = "P2024001" })["result"][0]["ITEM_ID"]);
            Assert.Equal(2, Api.Post("/api/Report/LoadLabByPlan", new { PLAN_NO = "P2024001", ITEM_ID = "1001" })["result"].Count());
            var lots = Api.Post("/api/Report/LoadLotSubNo", new { PLAN_NO = "P2024001", ITEM_ID = "1001", FROM_LAB_NO = "102478", TO_LAB_NO = "102477" })["result"];
            Assert.Equal(new[] { "45802", "45803" }, lots.Select(l => (string)l["LOT_SUB_NO"]));
            var res = Api.Post("/api/Report/LoadCompareData", new { PLAN_NO = "P2024001", ITEM_ID = "1001", LOT_SUB_NO = "45802,45803", FROM_LAB_NO = "102478", TO_LAB_NO = "102477" })["result"];
            // Converting 102478 to 102477 inverts y = 1.1x + 2 into x = y/1.1 − 2/1.1, giving
            // slope 0.909091 and intercept −1.818182.
            Assert.Equal(1 / 1.1, (double)res["range"]["Slope"], 6);
            Assert.Equal(-2 / 1.1, (double)res["range"]["Intercept"], 6);
            Assert.Equal(7.5, (double)res["Lab1Mean"][0]["mean"], 6); // 5*1.1+2
            // QcPoints rows are arrays, and index 2 holds the converted value.
            var qc = (JArray)res["range"]["QcPoints"][1];
            Assert.Equal(10.0, (double)qc[2], 6); // 13 换算到参考实验室
            var none = Api.Post("/api/Report/LoadCompareData", new { PLAN_NO = "P2024001", ITEM_ID = "1001", LOT_SUB_NO = "45802", FROM_LAB_NO = "102479", TO_LAB_NO = "102477" });
            // A lab without sample results gets err_msg rather than a status field.
            Assert.Equal("加载102479病人样本比对数据失败", (string)none["err_msg"]);
            // The report endpoints answer a bad token with ERROR_MSG "校验失败", not the "验证失败" msg
            // used elsewhere.
            Assert.Equal("校验失败", (string)Api.Post("/api/Report/LoadPlanById", new { User_Token = "x" })["ERROR_MSG"]);
        }

        [Fact]
        public void CapLinearity_EvaluatesEachLevel()
        {
            // CapLine runs on fixed server-side data, so the expected figures are constants.
            var r = Api.GetJson("/api/Test/CapLine")["result"];
            Assert.Equal(233.5567, (double)r["Slope"], 4);
            var level1 = r["Levels"][0];
            Assert.Equal(36.7, (double)level1["Mean"], 4);
            Assert.Equal(-14.7467, (double)level1["Deviation"], 4);
            Assert.Equal("Y", (string)level1["JMD_OK"]);
            Assert.Equal("N", (string)level1["ZQD_OK"]); // |偏离|>TEa×1/3
            // One passing level does not make the whole set linear.
            Assert.Equal("Y", (string)r["Levels"][2]["Pass"]);
            Assert.Equal("N", (string)r["IsLinear"]);
        }

        [Fact]
        public void IqcValues_InDateRange_ForTheLabOnly()
        {
            const string query = "/api/YDYCompare/Get_YDY_LoadQcDateRangeData?labNo=102478&startDate=2024-04-06&endDate=2024-04-07&itemId=1001&instrId=I0078&reaId=R002&lotSubNo=45802&group_no=&instr_sn=&User_Token=";
            // Querying 102478's values with 102477's token is refused.
            Assert.Equal("验证失败", (string)Api.GetJson(query + Api.Token())["msg"]);
            var res = Api.GetJson(query + Api.Token("102478"));
            // data is a JSON string, so it has to be parsed a second time.
            var rows = JArray.Parse((string)res["data"]);
            Assert.Equal(4, rows.Count);
            // 4.9 × 1.1 + 2 = 7.39, compared to three decimals.
            Assert.Equal(4.9 * 1.1 + 2, (double)rows[0]["QC_VALUE"], 3);
        }
    }
}
