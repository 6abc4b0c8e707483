/*
 * Builds comparison-report PDFs for a plan, stores chart images and lists the report files already
 * written. ReportFile names every file inside a per-lab folder under the application root and
 * creates that folder. Create logs in, loads the plan and its reference lab, and checks who may
 * see which lab. For each lab it gathers equations, computed live through YDYLine or read from
 * PlanReport.Equations, then writes a header, the sample-result table, an optional equation table
 * and the chart PNG saved earlier by SavePic. The CreatePdf entry points differ only in file
 * suffix, Kind and whether every participating lab gets a report; GetReportedLABInfo finds files
 * by the same naming pattern.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using GalvoZa.WebApiServer;
using Newtonsoft.Json.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebIQC
{
    /// <summary>
    /// 比对报告（PDF）：文件在 Data/Report/&lt;LAB_NO&gt;/&lt;LAB_NO&gt;_&lt;PLAN_NO&gt;[_&lt;filename&gt;].pdf
    /// </summary>
    public static class COMPARE_REPORT
    {
        /// <summary>
        /// Results prints only sample results; Equations adds the saved equations; LiveEquations
        /// adds equations computed for QC_DATE; Converted adds the saved equations and also hands
        /// them to PlanReport.Results.
        /// </summary>
        private enum Kind { Results, Equations, LiveEquations, Converted }

        /// <summary>
        /// For example, lab L1, plan P1, filename HZ and ext pdf give &lt;app
        /// root&gt;/Data/Report/L1/L1_P1_HZ.pdf, while an empty filename gives L1_P1.pdf.
        /// </summary>
        private static string ReportFile(string lab, string plan, string filename, string ext)
        {
            string dir = Path.Combine(HttpRuntime.AppDomainAppPath, "Data", "Report", lab);
            // Creating the folder does nothing when it already exists, so every caller, including
            // the listing in GetReportedLABInfo, finds the directory present.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, lab + "_" + plan + (string.IsNullOrEmpty(filename) ? "" : "_" + filename) + "." + ext);
        }

        internal static void ResultTable(ReportPdf pdf, List<ReportModel> rows)
        {
            // Nullable values print as empty cells, while qcresult is always printed.
            pdf.Table(new[] { "项目", "样本号", "结果", "换算结果", "参考结果", "偏倚%", "TEa", "判定" },
                rows.Select(r => new[] { r.ITEM_CNAME, r.lot_no, r.qcresult.ToString(), r.CONVERTED?.ToString() ?? "", r.REF_RESULT?.ToString() ?? "", r.BIAS?.ToString() ?? "", r.TEA, r.VERDICT }));
        }

        /// <summary>
        /// 计划各项目当天按连线图即时计算的该实验室换算方程
        /// </summary>
        private static DataTable LiveEquations(JObject obj, string plan, string lab)
        {
            DataTable eqs = new DataTable();
            // The columns are untyped strings, matching the substrings stored below.
            foreach (string c in new[] { "ITEM_ID", "QC_DATE", "Slope", "Intercept" }) eqs.Columns.Add(c);
            foreach (DataRow item in TB_YDYCompare.LoadItemByPlan(plan).Rows)
            {
                // Sends one YDYLine request per plan item, each sharing the request's QC_DATE and
                // LOT_SUB_NO.
                var q = new JObject { ["PLAN_NO"] = plan, ["ITEM_ID"] = item["ITEM_ID"].ToString(), ["QC_DATE"] = (string)obj["QC_DATE"], ["LOT_SUB_NO"] = (string)obj["LOT_SUB_NO"] };
                // Blocks on the task, parses Item2 as a JSON array and keeps the first line for
                // this lab whose ISLINE_DATE_OK is "Y". An item without such a line adds no row,
                // so its equation is simply absent.
                JToken line = JArray.Parse(new YDYLineAndFangCheng().YDYLine(q).Result.Item2).FirstOrDefault(l => (string)l["LAB_NO"] == lab && (string)l["ISLINE_DATE_OK"] == "Y");
                // The fangcheng text is split at X: "0.9091X-1.8182" gives slope 0.9091 and
                // intercept -1.8182, and "1X+0" gives 1 and "+0", whose plus sign is removed to
                // leave 0.
                if (line != null) eqs.Rows.Add(item["ITEM_ID"], (string)obj["QC_DATE"], ((string)line["fangcheng"]).Split('X')[0], ((string)line["fangcheng"]).Split('X')[1].Replace("+", ""));
            }
            return eqs;
        }

        /// <summary>
        /// 生成报告：allLabs为真时由计划提供者为每个参加实验室各生成一份
        /// </summary>
        private static string Create(JObject obj, string filename, Kind kind, bool allLabs)
        {
            string caller = Login(obj);
            if (caller == null) return Fail("验证失败");
            string plan = (string)obj["PLAN_NO"] ?? "";
            DataTable info = Query("select t1.*,t2.LAB_NAME from TB_COMPARE_PLAN_INFO t1 join qccenter.dbo.tb_lab_info t2 on t2.LAB_NO=t1.SUPPER_PROVIDER where t1.PLAN_NO=@p0 and t1.DEL_SIGN='N'", plan);
            if (info.Rows.Count == 0) return Fail("计划不存在！");
            DataRow p = info.Rows[0];
            // Batch generation is limited to the plan's PLAN_PROVIDE lab; any other caller fails
            // before a file is written.
            if (allLabs && caller != p["PLAN_PROVIDE"].ToString()) return Fail("只有计划提供者可以生成各实验室的报告！");
            // A batch run covers the labs listed in TB_COMPARE_PLAN_VS_LAB in LAB_NO order;
            // otherwise the single lab is the request's LAB_NO, or the caller when that field is
            // absent.
            string[] labs = allLabs ? Query("select LAB_NO from TB_COMPARE_PLAN_VS_LAB where PLAN_NO=@p0 order by LAB_NO", plan).AsEnumerable().Select(r => r[0].ToString()).ToArray() : new[] { (string)obj["LAB_NO"] ?? caller };
            // Single-lab reports go through CanSeeLab; batch reports rely on the provider check
            // above.
            if (!allLabs && !GalvoZa.WebApiCom.UserSession.CanSeeLab(caller, labs[0], plan)) return Fail("验证失败");
            var files = new DataTable();
            files.Columns.Add("LAB_NO");
            files.Columns.Add("FILE");
            foreach (string lab in labs)
            {
                DataTable eqs = kind == Kind.LiveEquations ? LiveEquations(obj, plan, lab) : PlanReport.Equations(plan, lab);
                var pdf = new ReportPdf();
                pdf.Title(p["PLAN_NAME"] + " 比对报告");
                pdf.Text("计划编号：" + plan + "    参考实验室：" + p["LAB_NAME"] + "（" + p["SUPPER_PROVIDER"] + "）");
                // The lab number is written into the SQL text with single quotes doubled, so a
                // quote in it stays inside the string literal.
                pdf.Text("实验室：" + GalvoZa.WebApiCom.CommFun.QueryValue("select LAB_NAME from qccenter.dbo.tb_lab_info where LAB_NO='" + lab.Replace("'", "''") + "'") + "（" + lab + "）    报告日期：" + DateTime.Now.ToString("yyyy-MM-dd"));
                pdf.Text("一、样本结果");
                // Only Converted passes the equations into the result rows; the other kinds pass
                // null.
                ResultTable(pdf, PlanReport.Results(plan, lab, kind == Kind.Converted ? eqs : null));
                if (kind != Kind.Results)
                {
                    pdf.Text(kind == Kind.LiveEquations ? "二、换算方程（" + obj["QC_DATE"] + "质控即时计算）" : "二、换算方程");
                    // The equation is rebuilt from its parts: an intercept starting with "-" is
                    // joined directly and any other gets a "+", so 1 and 0 print as 1X+0.
                    pdf.Table(new[] { "项目", "质控日期", "方程" }, eqs.AsEnumerable().Select(e => new[] { e["ITEM_ID"].ToString(), e["QC_DATE"].ToString(), e["Slope"] + "X" + (e["Intercept"].ToString().StartsWith("-") ? "" : "+") + e["Intercept"] }));
                }
                // The lab's own chart image is preferred, then the reference lab's
                // (SUPPER_PROVIDER); with neither, the chart section is left out. Only the
                // unsuffixed PNG name is looked for.
                string pic = new[] { ReportFile(lab, plan, "", "png"), ReportFile(p["SUPPER_PROVIDER"].ToString(), plan, "", "png") }.FirstOrDefault(File.Exists);
                if (pic != null)
                {
                    pdf.Text("连线图");
                    pdf.Image(pic);
                }
                string file = ReportFile(lab, plan, filename, "pdf");
                // An existing file with the same name is overwritten, and batch and single-lab
                // calls of the same kind share a suffix, so both write the same file for a lab.
                File.WriteAllBytes(file, pdf.ToArray());
                files.Rows.Add(lab, Path.GetFileName(file));
            }
            // Returns file names only, one row per lab.
            return Ok(files, "生成成功！");
        }

        /// <summary>
        /// 本实验室的样本结果报告
        /// </summary>
        public static string CreatePdf(JObject obj) { return Create(obj, "", Kind.Results, false); }

        /// <summary>
        /// 本实验室的汇总报告：结果与已保存的换算方程
        /// </summary>
        public static string CreatePdf_ZJ(JObject obj) { return Create(obj, "HZ", Kind.Equations, false); }

        /// <summary>
        /// 汇总报告（新）：方程按QC_DATE当天质控即时计算
        /// </summary>
        public static string CreatePdf_ZJ_New(JObject obj) { return Create(obj, "HZNew", Kind.LiveEquations, false); }

        /// <summary>
        /// 汇总报告（三）：结果按方程换算后再与参考实验室比较
        /// </summary>
        public static string CreatePdf_ZJ_Three(JObject obj) { return Create(obj, "HZThree", Kind.Converted, false); }

        /// <summary>
        /// Provider-only batch form of CreatePdf_ZJ, writing one HZ report per participating lab.
        /// </summary>
        public static string CreatePdf_ZJ_LJ(JObject obj) { return Create(obj, "HZ", Kind.Equations, true); }

        /// <summary>
        /// Batch form of CreatePdf_ZJ_New, with each lab's equations computed for QC_DATE.
        /// </summary>
        public static string CreatePdf_ZJ_LJ_New(JObject obj) { return Create(obj, "HZNew", Kind.LiveEquations, true); }

        /// <summary>
        /// Batch form of CreatePdf_ZJ_Three, with each lab's results converted by its saved
        /// equations.
        /// </summary>
        public static string CreatePdf_ZJ_LJ_Three(JObject obj) { return Create(obj, "HZThree", Kind.Converted, true); }

        /// <summary>
        /// 保存连线图：PIC为base64（可带data:前缀），存为 &lt;LAB_NO&gt;_&lt;PLAN_NO&gt;[_&lt;filename&gt;].png
        /// </summary>
        public static string SavePic(JObject obj)
        {
            string lab = Login(obj);
            if (lab == null) return Fail("验证失败");
            string pic = (string)obj["PIC"] ?? "";
            byte[] bytes;
            try
            {
                // Everything up to the first comma is dropped, which removes a data-URL prefix;
                // with no comma, IndexOf gives -1 and the whole string is decoded.
                bytes = Convert.FromBase64String(pic.Substring(pic.IndexOf(',') + 1));
            }
            catch (FormatException)
            {
                return Fail("图片格式不正确！");
            }
            // An empty PIC decodes to zero bytes and is refused here.
            if (bytes.Length == 0) return Fail("图片格式不正确！");
            // Names containing path separators or other characters invalid in file names are
            // refused before anything is written.
            if (((string)obj["PLAN_NO"] + (string)obj["filename"]).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return Fail("文件名不正确！");
            string file = ReportFile(lab, (string)obj["PLAN_NO"] ?? "", (string)obj["filename"], "png");
            File.WriteAllBytes(file, bytes);
            // The saved file name comes back as the message.
            return Ok(null, Path.GetFileName(file));
        }

        /// <summary>
        /// 计划中已有报告的实验室及其报告文件
        /// </summary>
        public static string GetReportedLABInfo(JObject obj)
        {
            // Only a successful Login is required.
            if (Login(obj) == null) return Fail("验证失败");
            string plan = (string)obj["PLAN_NO"] ?? "";
            DataTable labs = Query("select t1.LAB_NO,t2.LAB_NAME from TB_COMPARE_PLAN_VS_LAB t1,qccenter.dbo.tb_lab_info t2 where t1.LAB_NO=t2.LAB_NO and t1.PLAN_NO=@p0 order by t1.LAB_NO", plan);
            labs.Columns.Add("FILES");
            foreach (DataRow r in labs.Rows)
            {
                // ReportFile is used here only for its folder; because it also creates that
                // folder, GetFiles never meets a missing directory.
                string dir = Path.GetDirectoryName(ReportFile(r["LAB_NO"].ToString(), plan, "", "pdf"));
                // The pattern matches the plain report and every suffixed one; the names are
                // sorted and joined with commas.
                r["FILES"] = string.Join(",", Directory.GetFiles(dir, r["LAB_NO"] + "_" + plan + "*.pdf").Select(Path.GetFileName).OrderBy(f => f));
            }
            // Select returns a separate array, so rows can be removed while looping; labs without
            // any report drop out of the answer.
            foreach (DataRow r in labs.Select("FILES=''")) labs.Rows.Remove(r);
            return Ok(labs);
        }
    }
}
