/*
 * Exercises the report endpoints over HTTP: PDF generation in four layouts, batch generation for
 * every lab, picture upload, and plan report data with verdicts. Before building reports, two
 * tests call CompareTests.SampleResults and then calcFangCheng for provider 102477, so stored
 * results and equations start from a known state. Calls made with default credentials produce
 * 102477-prefixed file names. Calls made with Api.Uno478 and "102478" act as that participating
 * lab. Downloads go through Download, a plain GET that carries the credentials in the query
 * string.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class ReportTests
    {
        // 4×4红色PNG
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGP4z8AARwzEcQCukw/x0F8jngAAAABJRU5ErkJggg==";

        /// <summary>
        /// Appends User_Token and UNO with '&amp;', so every path passed in must already contain
        /// '?'. Only the UNO value goes through Uri.EscapeDataString. The token is appended as
        /// returned. .Result blocks until the response arrives.
        /// </summary>
        private static HttpResponseMessage Download(string path) =>
            Api.Http.GetAsync(Api.Base + path + "&User_Token=" + Api.Token("102478") + "&UNO=" + Uri.EscapeDataString(Api.Uno478)).Result;

        [Fact]
        public void PdfReports_WrittenAndDownloaded()
        {
            CompareTests.SampleResults();
            Api.Post("/api/YDYCompare/calcFangCheng", new { PROVIDER = "102477", QCDATE = "2025-06-16" });
            // SavePic answers with the stored file name in msg, built as lab_plan.png. The
            // data-URI prefix is accepted here, while Pictures_SavedOrRejected sends bare base64.
            Assert.Equal("102477_P2024001.png", (string)Api.Post("/api/PlanManage/SavePic", new { PLAN_NO = "P2024001", PIC = "data:image/png;base64," + Png })["msg"]);
            // Each tuple pairs a generate action with the suffix expected in its file name, e.g.
            // CreatePdfHZThree must yield 102478_P2024001_HZThree.pdf.
            var forms = new[] { ("CreatePdf", ""), ("CreatePdfHZ", "_HZ"), ("CreatePdfHZNew", "_HZNew"), ("CreatePdfHZThree", "_HZThree") };
            foreach (var (action, suffix) in forms)
            {
                // LOT_SUB_NO joins two lot numbers with '|'. Running as 102478 gives the files
                // that lab's prefix.
                var res = Api.Post("/api/PlanManage/" + action, new { PLAN_NO = "P2024001", QC_DATE = "2024-04-06", LOT_SUB_NO = "45802|45803" }, Api.Uno478, "102478");
                Assert.Equal("102478_P2024001" + suffix + ".pdf", (string)res["data"][0]["FILE"]);
            }
            // filename=HZThree picks the _HZThree PDF written in the loop above, so this download
            // relies on the loop having run first.
            var pdf = Download("/api/PlanManage/DownLoadPdf?PLAN_NO=P2024001&filename=HZThree&LAB_NO=&filetype=pdf");
            Assert.Equal(HttpStatusCode.OK, pdf.StatusCode);
            // Reads the first four bytes for the %PDF signature rather than trusting the 200
            // status alone.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf.Content.ReadAsByteArrayAsync().Result, 0, 4));
            // DownLoadPdf_Simple takes a lab-folder/file path; this is the plain CreatePdf output
            // from the loop.
            Assert.Equal(HttpStatusCode.OK, Download("/api/YDYCompare/DownLoadPdf_Simple?filename=102478/102478_P2024001.pdf&LAB_NO=").StatusCode);
            // An unknown plan gives 204 NoContent rather than an error status.
            Assert.Equal(HttpStatusCode.NoContent, Download("/api/PlanManage/DownLoadPdf?PLAN_NO=P9&filename=&LAB_NO=&filetype=pdf").StatusCode);
            // 只能下载本实验室（计划提供者可下载参加实验室）报告目录中的文件
            Assert.Equal(HttpStatusCode.NoContent, Download("/api/PlanManage/DownLoadPdf?PLAN_NO=P2024001&filename=&LAB_NO=102477&filetype=png").StatusCode);
            // A filetype carrying encoded ../ segments toward Web.config must also come back as
            // 204.
            Assert.Equal(HttpStatusCode.NoContent, Download("/api/PlanManage/DownLoadPdf?PLAN_NO=x&filename=&LAB_NO=102478&filetype=pdf%2F..%2F..%2F..%2F..%2FWeb.config").StatusCode);
            // 102478 asking the simple endpoint for a file in 102477's folder is refused the same
            // way.
            Assert.Equal(HttpStatusCode.NoContent, Download("/api/YDYCompare/DownLoadPdf_Simple?filename=102477%2F102477_P2024001.png&LAB_NO=").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Download("/api/YDYCompare/DownLoadPdf_Simple?filename=..%2F..%2FWeb.config&LAB_NO=").StatusCode);
            // A participating lab naming another LAB_NO gets 验证失败 instead of a report.
            Assert.Equal("验证失败", (string)Api.Post("/api/PlanManage/CreatePdf", new { PLAN_NO = "P2024001", LAB_NO = "102477" }, Api.Uno478, "102478")["msg"]);
            // With default credentials, an unknown plan is reported in msg, not by status.
            Assert.Equal("计划不存在！", (string)Api.Post("/api/PlanManage/CreatePdf", new { PLAN_NO = "P9" })["msg"]);
        }

        [Fact]
        public void PdfReports_ForEachLab_ByProviderOnly()
        {
            // The provider's batch call returns one entry per participating lab, in the order
            // 102477, 102478, 102479.
            var all = Api.Post("/api/PlanManage/CreatePdfHZ_LJ", new { PLAN_NO = "P2024001" })["data"];
            Assert.Equal(new[] { "102477", "102478", "102479" }, all.Select(f => (string)f["LAB_NO"]));
            Api.Post("/api/PlanManage/CreatePdfHZ_LJ_New", new { PLAN_NO = "P2024001", QC_DATE = "2024-04-06", LOT_SUB_NO = "45802|45803" });
            Api.Post("/api/PlanManage/CreatePdfHZ_LJ_Three", new { PLAN_NO = "P2024001" });
            // FILES is a single string per lab, so Contains checks that the HZThree file made by
            // CreatePdfHZ_LJ_Three is listed for 102479.
            var labs = Api.Post("/api/PlanManage/GetReportedLABInfo", new { PLAN_NO = "P2024001" })["data"];
            Assert.Contains("102479_P2024001_HZThree.pdf", (string)labs.Single(l => (string)l["LAB_NO"] == "102479")["FILES"]);
            // The same batch call made as 102478 is refused by message.
            Assert.Equal("只有计划提供者可以生成各实验室的报告！", (string)Api.Post("/api/PlanManage/CreatePdfHZ_LJ", new { PLAN_NO = "P2024001" }, Api.Uno478, "102478")["msg"]);
        }

        [Fact]
        public void Pictures_SavedOrRejected()
        {
            // YDYCompare/SavePic appends the given filename to lab_plan, giving
            // 102477_P2024001_1001_2024-04-06.png.
            Assert.Equal("102477_P2024001_1001_2024-04-06.png", (string)Api.Post("/api/YDYCompare/SavePic", new { PLAN_NO = "P2024001", PIC = Png, filename = "1001_2024-04-06" })["msg"]);
            // A filename containing ../ segments is rejected by message.
            Assert.Equal("文件名不正确！", (string)Api.Post("/api/PlanManage/SavePic", new { PLAN_NO = "P2024001", PIC = Png, filename = "../../../x" })["msg"]);
            // A PIC that is not base64 image data is rejected with a format message.
            Assert.Equal("图片格式不正确！", (string)Api.Post("/api/YDYCompare/SavePic", new { PLAN_NO = "P2024001", PIC = "bad!" })["msg"]);
        }

        [Fact]
        public void PlanReportData_WithVerdicts()
        {
            CompareTests.SampleResults();
            Api.Post("/api/YDYCompare/calcFangCheng", new { PROVIDER = "102477", QCDATE = "2025-06-16" });
            Api.Post("/api/QcSet/SaveTea", new { ItemInfo = "{\"ITEM_ID\":\"1001\",\"TEA_VALUE\":\"10\",\"TEA_UNIT\":\"%\"}", PLAN_PROVIDER = "" });
            // Two TEa rows are saved for item 1001, one without a matrix and one for M02. The M02
            // id is kept so that row can be removed right after the fetch.
            var m02 = Api.Post("/api/QcSet/SaveTea", new { ItemInfo = "{\"ITEM_ID\":\"1001\",\"TEA_VALUE\":\"10\",\"TEA_UNIT\":\"%\",\"MATRIX_ID\":\"M02\"}", PLAN_PROVIDER = "" })["data"][0]["TEA_ID"];
            var raw = Api.Post("/api/YDYCompare/getLabPlanReportData", new { PLAN_NO = "P2024001" }, Api.Uno478, "102478")["data"];
            // Removal comes before the asserts, so a failing assert cannot skip the cleanup.
            Api.Post("/api/QcSet/RemoveTea", new { TEA_ID = m02, ITEM_ID = "1001", RowIndex = "0" });
            // BIAS is a percentage: (6.4 − 4) / 4 × 100 = 60.
            Assert.Equal(60.0, (double)raw["result"][0]["BIAS"], 2); // 6.4 对 4
            // A 60% bias is judged 不通过 here, with TEa 10% saved above.
            Assert.Equal("不通过", (string)raw["summary"][0]["VERDICT"]);
            Assert.Equal(4, (int)raw["summary"][0]["N"]); // 两个TEa只用一个，每个结果一行
            // The Pinggu variant converts the result through the fitted equation first. The
            // converted 4.0 matches the target of 4 used for BIAS, and the verdict becomes 通过.
            var converted = Api.Post("/api/YDYCompare/getLabPlanReportDataPinggu", new { PLAN_NO = "P2024001" }, Api.Uno478, "102478")["data"];
            Assert.Equal(4.0, (double)converted["result"][0]["CONVERTED"], 3); // 0.9091×6.4-1.8182
            Assert.Equal("通过", (string)converted["summary"][0]["VERDICT"]);
            Assert.Equal("计划不存在！", (string)Api.Post("/api/YDYCompare/getLabPlanReportData", new { PLAN_NO = "P9" })["msg"]);
            Assert.Equal("验证失败", (string)Api.Post("/api/YDYCompare/getLabPlanReportData", new { PLAN_NO = "P2024001", LAB_NO = "102477" }, Api.Uno478, "102478")["msg"]);
            // The result array is sent back as a JSON string inside data, and the answer is a PDF
            // body.
            var models = raw["result"].ToString();
            var posted = Api.Http.PostAsync(Api.Base + "/api/YDYCompare/CreatePlanReportData", new StringContent(new JObject { ["data"] = models }.ToString(), Encoding.UTF8, "application/json")).Result;
            Assert.Equal("application/pdf", posted.Content.Headers.ContentType.MediaType);
            // An empty array string yields 204 instead of a PDF.
            Assert.Equal(HttpStatusCode.NoContent, Api.Http.PostAsync(Api.Base + "/api/YDYCompare/CreatePlanReportData", new StringContent("{\"data\":\"[]\"}", Encoding.UTF8, "application/json")).Result.StatusCode);
        }
    }
}
