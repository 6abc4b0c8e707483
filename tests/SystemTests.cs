/*
 * Checks the system lookups made as lab 102478: its systems under a provider, IQC statistics by
 * day or month, other labs in a plan, desktop history, and linear-level data. Sys478 is the shared
 * request naming 102478's G1 system for item 1001 on 2024-04-06. Post478 sends any body with that
 * lab's credentials.
 */
using System.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class SystemTests
    {
        private static readonly object Sys478 = new { GROUP_NO = "G1", ITEM_ID = "1001", INSTR_ID = "I0078", INSTR_SN = "", REA_ID = "R002", QC_DATE = "2024-04-06", IQC_TYPE = "day" };

        private static Newtonsoft.Json.Linq.JObject Post478(string path, object body) => Api.Post(path, body, Api.Uno478, "102478");

        [Fact]
        public void LabSystems_WithNames()
        {
            var all = Post478("/api/YDYCompare/GetLabSystem", new { PROVIDER = "102477" })["data"];
            // 102478 has one system under provider 102477, returned with the instrument's display
            // name.
            Assert.Equal("罗氏cobas c702", (string)Assert.Single(all)["INSTR_CNAME"]);
            Assert.Single(Post478("/api/YDYCompare/GetLabSystem2024", new { PROVIDER = "102477" })["data"]);
            // Under provider 102479 the list is empty rather than an error.
            Assert.Empty(Post478("/api/YDYCompare/GetLabSystem", new { PROVIDER = "102479" })["data"]);
        }

        [Fact]
        public void IqcInfo_StatisticsOfTheDay()
        {
            var day = Post478("/api/YDYCompare/GetIQCinfo", Sys478)["data"];
            // The mean of 4.9 and 5.1 is 5, and 5 × 1.1 + 2 = 7.5.
            Assert.Equal(7.5, (double)day[0]["MEAN"], 4); // (4.9,5.1)*1.1+2
            Assert.Equal(2, (int)day[0]["N"]);
            // The month type spans April 2024 and counts 4 values, against 2 for the single day.
            var month = Post478("/api/YDYCompare/GetIQCinfo", new { GROUP_NO = "G1", ITEM_ID = "1001", INSTR_ID = "I0078", INSTR_SN = "", REA_ID = "R002", QC_DATE = "2024-04-20", IQC_TYPE = "month" })["data"];
            Assert.Equal(4, (int)month[0]["N"]);
            // A date without IQC data yields a message naming that date.
            var none = Post478("/api/YDYCompare/GetIQCinfo", new { GROUP_NO = "G1", ITEM_ID = "1001", INSTR_ID = "I0078", INSTR_SN = "", REA_ID = "R002", QC_DATE = "2024-05-06", IQC_TYPE = "day" });
            Assert.Equal("2024-05-06没有室内质控数据！", (string)none["msg"]);
        }

        [Fact]
        public void OtherLabsSystems_AndQcIndicators()
        {
            var others = Post478("/api/YDYCompare/GetOtherQcsystem", new { PLAN_NO = "P2024001", ITEM_ID = "1001" })["data"];
            // The caller is left out, leaving 102477 and 102479 in that order.
            Assert.Equal(new[] { "102477", "102479" }, others.Select(o => (string)o["LAB_NO"]));
            var qc = Post478("/api/YDYCompare/GetLabQcSystem", new { QC_DATE = "2024-04-06" })["data"];
            Assert.Equal(4, qc["system"].Count()); // 同一检测系统在P2024001与P2025001中各一行，另有两台总蛋白仪器
            // Each of the four rows counts 2 values.
            Assert.Equal(new[] { 2, 2, 2, 2 }, qc["iqc"].Select(r => (int)r["N"]));
            Assert.Equal(13.0, (double)qc["iqc"][1]["MEAN"], 4);
            // The last two rows are sorted before comparing, so their returned order does not
            // matter. Each string reads group:serial:mean.
            Assert.Equal(new[] { "G2:SN9:72", "G3:SN8:61" }, qc["iqc"].Skip(2).Select(r => r["GROUP_NO"] + ":" + r["INSTR_SN"] + ":" + (double)r["MEAN"]).OrderBy(s => s));
            Assert.Equal("验证失败", (string)Api.Post("/api/YDYCompare/GetLabQcSystem", new { User_Token = "x", QC_DATE = "2024-04-06" })["msg"]);
        }

        [Fact]
        public void BannerAndCompareInfo()
        {
            // P2024001 appears among the provider's plans with 3 labs.
            Assert.Contains(Api.Post("/api/YDYCompare/LoadBanner", new { PROVIDER = "102477" })["data"], p => (string)p["PLAN_NO"] == "P2024001" && (int)p["LAB_NUM"] == 3);
            var info = Api.Post("/api/YDYCompare/getLAbCompareInfo", new { PLAN_NO = "P2024001", LAB_NO = "102479" })["data"];
            Assert.Equal("I0085", (string)Assert.Single(info["system"])["INSTR_ID"]);
            Assert.Equal("验证失败", (string)Post478("/api/YDYCompare/getLAbCompareInfo", new { PLAN_NO = "P2024001", LAB_NO = "102479" })["msg"]); // 只有计划提供者可以看其他实验室
        }

        [Fact]
        public void DeskTopBehavior_ByMonth()
        {
            var rows = Post478("/api/YDYCompare/GetLabBehaviorForDeskTop", new { GROUP_NO = "G1", ITEM_ID = "1001", INSTR_ID = "I0078", REA_ID = "R002", IQC_TYPE = "month" })["data"];
            // Distinct months across all rows: three months have compare data.
            Assert.Equal(new[] { "2020-08", "2024-04", "2025-06" }, rows.Select(r => (string)r["QC_DATE"]).Distinct());
            // Item 2001 has no compare data for this system, so a message comes back. IQC_TYPE is
            // omitted here.
            Assert.Equal("没有比对数据！", (string)Post478("/api/YDYCompare/GetLabBehaviorForDeskTop", new { GROUP_NO = "G1", ITEM_ID = "2001", INSTR_ID = "I0078", REA_ID = "R002" })["msg"]);
        }

        [Fact]
        public void LinearData_LevelsByMean()
        {
            var levels = Post478("/api/YDYCompare/LoadLinearData", Sys478)["data"];
            // The levels come back as means 7.5 then 13.0.
            Assert.Equal(new[] { 7.5, 13.0 }, levels.Select(l => (double)l["MEAN"]));
            // An invalid token yields 验证失败.
            Assert.Equal("验证失败", (string)Api.Post("/api/YDYCompare/LoadLinearData", new { User_Token = "x" })["msg"]);
        }
    }
}
