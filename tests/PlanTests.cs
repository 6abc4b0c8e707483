/*
 * Tests plan management end to end: creating, editing, finding, changing the status of and
 * removing plans, sample-number checks, participating labs, and saving, submitting and showing lab
 * results. NewPlan and PlanWithResults create a fresh plan provided by 102477 for each test, so
 * tests do not depend on each other's plans. The plan names double as search keywords. Requests
 * run as lab 102477 unless another UNO and lab are passed to Api.Post.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class PlanTests
    {
        /// <summary>
        /// 新建计划（项目1001、1002，样本号YB01-YB03），返回计划号
        /// </summary>
        public static string NewPlan(string name)
        {
            // planinfo, iteminfo and yangbenhao are sent as text: a JSON object, a JSON array and
            // a comma list. ISEdit "N" means a new plan, whose number is read back from data[0].
            var res = Api.Post("/api/PlanManage/SavePlanInfo", new
            {
                planinfo = new JObject { ["PLAN_NAME"] = name, ["PLAN_PROVIDE"] = "102477", ["START_DATE"] = "2024-05-01" }.ToString(),
                iteminfo = "[{\"ITEM_ID\":\"1001\"},{\"ITEM_ID\":\"1002\"}]",
                yangbenhao = "YB01,YB02,YB03",
                ISEdit = "N",
                supper_provider = "102477"
            });
            Assert.Equal("1", (string)res["status"]);
            return (string)res["data"][0]["PLAN_NO"];
        }

        [Fact]
        public void PlanLifecycle()
        {
            string plan = NewPlan("生命周期计划");
            // ISEdit "Y" with planno edits the plan in place; the checks below show that items and
            // sample numbers are replaced rather than added to.
            Api.Post("/api/PlanManage/SavePlanInfo", new { planinfo = "{\"PLAN_NAME\":\"生命周期计划改\"}", iteminfo = "[{\"ITEM_ID\":\"1001\"}]", yangbenhao = "YB01", ISEdit = "Y", planno = plan, supper_provider = "102477" });
            // Status "0" finds the plan before TongPlanInfo, and status "1" finds it afterwards.
            var found = Api.Post("/api/PlanManage/LoadPlanInfo", new { keyword = "生命周期计划改", status = "0" })["data"];
            Assert.Equal(plan, (string)Assert.Single(found)["PLAN_NO"]);
            var detail = Api.Post("/api/PlanManage/LoadPlanInfoByPlanNO", new { PLAN_NO = plan })["data"];
            Assert.Equal("1001", (string)Assert.Single(detail["item"])["ITEM_ID"]);
            Assert.Equal("YB01", (string)Assert.Single(detail["yangbenhao"])["YANGBENHAO"]);
            var repeat = Api.Post("/api/PlanManage/LoadRepeatTestNum", new { SUPPER_PROVIDER = "102477" })["data"];
            // Asserts at least two rather than an exact count, since every NewPlan call adds item
            // 1001 for the same provider.
            Assert.Contains(repeat, r => (string)r["ITEM_ID"] == "1001" && (int)r["REPEAT_NUM"] >= 2);
            Assert.Equal("1", (string)Api.Post("/api/PlanManage/TongPlanInfo", new { PLAN_NO = plan })["status"]);
            Assert.Single(Api.Post("/api/PlanManage/LoadPlanInfo", new { keyword = "生命周期计划改", status = "1" })["data"]);
            Assert.Equal("1", (string)Api.Post("/api/PlanManage/RemovePlanInfo", new { PLAN_NO = plan })["status"]);
            // After removal, even an empty status filter finds nothing.
            Assert.Empty(Api.Post("/api/PlanManage/LoadPlanInfo", new { keyword = "生命周期计划改", status = "" })["data"]);
            // An empty PLAN_NO fails with the not-found message.
            Assert.Equal("计划不存在！", (string)Api.Post("/api/PlanManage/LoadPlanInfoByPlanNO", new { PLAN_NO = "" })["msg"]);
        }

        [Fact]
        public void SampleNumbers_TellKnownFromNew()
        {
            string plan = NewPlan("样本号计划");
            // The two checks answer the opposite way: CheckPlanYangBenHao gives "0" for a number
            // already in the plan and "1" for a new one, while checkyangbenno gives "1" and "0".
            Assert.Equal("0", (string)Api.Post("/api/PlanManage/CheckPlanYangBenHao", new { PLAN_NO = plan, YANGBENHAO = "YB02" })["status"]);
            Assert.Equal("1", (string)Api.Post("/api/PlanManage/CheckPlanYangBenHao", new { PLAN_NO = plan, YANGBENHAO = "YB09" })["status"]);
            Assert.Equal("1", (string)Api.Post("/api/PlanManage/checkyangbenno", new { PLAN_NO = plan, YBNO = "YB02" })["status"]);
            Assert.Equal("0", (string)Api.Post("/api/PlanManage/checkyangbenno", new { PLAN_NO = plan, YBNO = "YB09" })["status"]);
            // A repeated sample number is refused even when the plan data and item list are empty.
            var dup = Api.Post("/api/PlanManage/SavePlanInfo", new { planinfo = "{}", iteminfo = "[]", yangbenhao = "A1,A1", ISEdit = "N", supper_provider = "102477" });
            Assert.Equal("样本号重复！", (string)dup["msg"]);
        }

        [Fact]
        public void ParticipatingLabs()
        {
            string plan = NewPlan("参加实验室计划");
            Api.Post("/api/PlanManage/SetPlanVsLab", new { PLAN_NO = plan, lab_nos = "102478,102479", start_lab = "102477" });
            // Sending 102478 again still leaves two labs, so the call adds missing labs and
            // neither duplicates nor drops existing ones.
            Api.Post("/api/PlanManage/SetPlanVsLab", new { PLAN_NO = plan, lab_nos = "102478", start_lab = "102477" });
            Assert.Equal(2, Api.Post("/api/PlanManage/LoadPlanVsLab", new { PLAN_NO = plan })["data"].Count());
            Api.Post("/api/PlanManage/TongPlanInfo", new { PLAN_NO = plan });
            // Once the plan's status is changed, 102479 sees it among its plans.
            var labPlans = Api.Post("/api/PlanManage/LoadLabPlan", new { keyword = "参加实验室计划", PLAN_PROVIDER = "102477" }, Api.Uno479, "102479")["data"];
            Assert.Equal(plan, (string)Assert.Single(labPlans)["PLAN_NO"]);
            var sent = Api.Post("/api/PlanManage/LoadLabsubmitPlan", new { })["data"];
            // LAB_NUM counts both participants.
            Assert.Equal(2, (int)Assert.Single(sent, p => (string)p["PLAN_NO"] == plan)["LAB_NUM"]);
            Assert.Equal("1", (string)Api.Post("/api/PlanManage/RemovePlanVsLab", new { PLAN_NO = plan, labno = "102479" })["status"]);
            Assert.Equal("102478", (string)Assert.Single(Api.Post("/api/PlanManage/LoadPlanVsLab", new { PLAN_NO = plan })["data"])["LAB_NO"]);
            Assert.Equal("验证失败", (string)Api.Post("/api/PlanManage/LoadLabsubmitPlan", new { User_Token = "x" })["msg"]);
            // Only 102477 is listed as a provider for lab 102478.
            var providers = Api.Post("/api/YDYCompare/GetPlanProvider", new { }, Api.Uno478, "102478")["data"];
            Assert.Equal("102477", (string)Assert.Single(providers)["LAB_NO"]);
        }

        /// <summary>
        /// 实验室与参考实验室保存、审批样本结果，返回计划号
        /// </summary>
        public static string PlanWithResults(string name)
        {
            string plan = NewPlan(name);
            // Both the reference lab 102477 and lab 102478 take part; e.g. YB01 is 5 for the
            // reference and 7.5 for the lab.
            Api.Post("/api/PlanManage/SetPlanVsLab", new { PLAN_NO = plan, lab_nos = "102477,102478", start_lab = "102477" });
            Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = plan, ItemInfo = "1001", ybdata = "[{\"YBNO\":\"YB01\",\"RESULT\":5},{\"YBNO\":\"YB02\",\"RESULT\":10},{\"YBNO\":\"YB03\",\"RESULT\":15}]" });
            var saved = Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = plan, ItemInfo = "1001", ybdata = "[{\"YBNO\":\"YB01\",\"RESULT\":7.5},{\"YBNO\":\"YB02\",\"RESULT\":13},{\"YBNO\":\"YB03\",\"RESULT\":18.5}]" }, Api.Uno478, "102478");
            Assert.Equal("1", (string)saved["status"]);
            // Submitting item 1001 sets STATUS "1" and locks the results checked below.
            Assert.Equal("1", (string)Api.Post("/api/PlanManage/submitResult", new { PLAN_NO = plan, ItemInfo = "1001" }, Api.Uno478, "102478")["status"]);
            return plan;
        }

        [Fact]
        public void LabResults_SaveApproveAndShow()
        {
            string plan = PlanWithResults("结果计划");
            var items = Api.Post("/api/PlanManage/LoadSubmitReultLab", new { PLAN_NO = plan }, Api.Uno478, "102478")["data"];
            // Returns one row per plan item, 1001 and 1002.
            Assert.Equal(2, items.Count());
            var result = Api.Post("/api/PlanManage/LoadLabResult", new { PLAN_NO = plan, PROVIDER = "102477" }, Api.Uno478, "102478")["data"];
            // Returns one row per sample number.
            Assert.Equal(3, result.Count());
            Assert.Equal(50.0, (double)result[0]["BIAS"], 6); // (7.5-5)/5
            Assert.Equal("1", (string)result[0]["STATUS"]);
            var locked = Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = plan, ItemInfo = "1001", ybdata = "[]" }, Api.Uno478, "102478");
            // After submission, saving again is refused.
            Assert.Equal("结果已审批，不能修改！", (string)locked["msg"]);
            var unknown = Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = plan, ItemInfo = "1002", ybdata = "[{\"YBNO\":\"X9\",\"RESULT\":1}]" });
            // An unknown sample number is refused and named in the message.
            Assert.Equal("计划中没有样本号X9！", (string)unknown["msg"]);
            var blank = Api.Post("/api/PlanManage/SaveLabResult", new { PLAN_NO = plan, ItemInfo = "1001", ybdata = "[{\"YBNO\":\"YB01\",\"RESULT\":6},{\"YBNO\":\"YB02\",\"RESULT\":\"\"}]" });
            // A blank result rejects the whole batch, including the valid YB01.
            Assert.Equal("样本号YB02的结果不正确！", (string)blank["msg"]);
            Assert.Equal(3, Api.Post("/api/PlanManage/LoadLabResult", new { PLAN_NO = plan, PROVIDER = "102477" })["data"].Count()); // 原结果仍在
            // Uses the shared sample plan, where 102478 has one system for item 1001.
            var sys = Api.Post("/api/PlanManage/LoadLabItemQcSystem", new { PLAN_NO = "P2024001", ITEM_ID = "1001" }, Api.Uno478, "102478")["data"];
            Assert.Equal("I0078", (string)Assert.Single(sys)["INSTR_ID"]);
        }
    }
}
