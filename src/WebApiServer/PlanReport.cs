/*
 * Produces a comparison plan's report data and its PDF. Report checks the login and lab
 * visibility, loads the lab's latest equations with Equations, builds one ReportModel per lab
 * result with Results, and groups them into per-item summaries. GetPlanReport and GetPlanReport_2
 * differ only in whether Results receives those equations. CreatePlanReportData turns ReportModel
 * rows sent by a client into a PDF through ReportPdf and COMPARE_REPORT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using GalvoZa.WebIQC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 报告的一行：实验室样本结果、参考实验室结果、（按方程换算后的）偏倚与判定
    /// </summary>
    public class ReportModel
    {
        public string PLAN_NO { get; set; }
        public string LAB_NO { get; set; }
        public string ITEM_ID { get; set; }
        public string ITEM_CNAME { get; set; }
        public string lot_no { get; set; }
        public double qcresult { get; set; }
        public double? CONVERTED { get; set; }
        public double? REF_RESULT { get; set; }
        public double? BIAS { get; set; }
        public string TEA { get; set; }
        public string VERDICT { get; set; }
    }

    /// <summary>
    /// 计划报告数据
    /// </summary>
    public class PlanReport
    {
        /// <summary>
        /// 实验室在计划中各项目最近一次保存的有效换算方程
        /// </summary>
        public static DataTable Equations(string plan, string lab)
        {
            // For each item, keeps the rows dated at that item's latest QC_DATE among rows with
            // IsNull 0 and a non-empty Slope; rows sharing that date all come back.
            return Query(@"select ITEM_ID,QC_DATE,Slope,Intercept,instr_id,rea_id from TB_LAB_QC_DATE_FANGCHENG t where PLAN_NO=@p0 and LAB_NO=@p1 and [IsNull]=0 and Slope<>''
and QC_DATE=(select max(QC_DATE) from TB_LAB_QC_DATE_FANGCHENG t2 where t2.PLAN_NO=t.PLAN_NO and t2.LAB_NO=t.LAB_NO and t2.ITEM_ID=t.ITEM_ID and t2.[IsNull]=0 and t2.Slope<>'')", plan, lab);
        }

        /// <summary>
        /// 实验室结果对参考实验室（计划的SUPPER_PROVIDER）同一样本结果的偏倚，按提供者的TEa判定；
        /// 给出方程时先按方程换算再比较；提供者为该项目设了多个TEa（各基质）时，按TEA_ID取第一个
        /// </summary>
        public static List<ReportModel> Results(string plan, string lab, DataTable equations)
        {
            // The reference is the SUPPER_PROVIDER's row with the same item and lot_no, and the
            // left joins keep lab rows that lack a reference or a TEa. The inner join drops items
            // missing from TB_ITEM_CENTER. The TEa with the lowest TEA_ID for the item and
            // provider is used.
            DataTable dt = Query(@"select t1.ITEM_ID,tm.ITEM_CNAME,t1.lot_no,t1.qcresult,t2.qcresult as REF_RESULT,te.TEA_VALUE,te.TEA_UNIT from TB_COMPARE_LAB_RESULT t1
join TB_COMPARE_PLAN_INFO tp on tp.PLAN_NO=t1.PLAN_NO join qccenter.dbo.TB_ITEM_CENTER tm on tm.ITEM_ID=t1.ITEM_ID
left join TB_COMPARE_LAB_RESULT t2 on t2.PLAN_NO=t1.PLAN_NO and t2.ITEM_ID=t1.ITEM_ID and t2.lot_no=t1.lot_no and t2.LAB_NO=tp.SUPPER_PROVIDER
left join TB_TEA te on te.TEA_ID=(select min(TEA_ID) from TB_TEA t3 where t3.ITEM_ID=t1.ITEM_ID and t3.PLAN_PROVIDER=tp.SUPPER_PROVIDER) where t1.PLAN_NO=@p0 and t1.LAB_NO=@p1 order by t1.ITEM_ID,t1.lot_no", plan, lab);
            return dt.AsEnumerable().Select(r =>
            {
                var m = new ReportModel { PLAN_NO = plan, LAB_NO = lab, ITEM_ID = r["ITEM_ID"].ToString(), ITEM_CNAME = r["ITEM_CNAME"].ToString(), lot_no = r["lot_no"].ToString(), qcresult = Convert.ToDouble(r["qcresult"]) };
                // Picks the equation by ITEM_ID. Null equations or no match leave the raw result.
                DataRow eq = equations?.Select("ITEM_ID='" + m.ITEM_ID + "'").FirstOrDefault();
                // Slope and Intercept are stored as text and parsed with the current culture. For
                // example, slope 1.1, intercept −0.5 and result 10 give 10.5.
                double value = eq == null ? m.qcresult : double.Parse(eq["Slope"].ToString()) * m.qcresult + double.Parse(eq["Intercept"].ToString());
                // CONVERTED stays null unless an equation applied.
                if (eq != null) m.CONVERTED = Math.Round(value, 4);
                if (r["REF_RESULT"] != DBNull.Value)
                {
                    m.REF_RESULT = Convert.ToDouble(r["REF_RESULT"]);
                    // Bias is the percent of the reference, (value−ref)×100/ref, rounded to 2
                    // places; for example, 10.5 against 10 gives 5.
                    m.BIAS = Math.Round((value - m.REF_RESULT.Value) * 100 / m.REF_RESULT.Value, 2);
                }
                // Value and unit are joined as text, for example 10 and % give 10%.
                m.TEA = r["TEA_VALUE"] == DBNull.Value ? "" : r["TEA_VALUE"] + r["TEA_UNIT"].ToString();
                bool percent = r["TEA_UNIT"].ToString() == "%";
                // A row is left unjudged when it has no TEa or no reference. A % unit compares
                // |bias|; any other unit compares the absolute difference in result units, using
                // ≤. For example, TEa 0.5 with 10.5 against 10 passes.
                m.VERDICT = m.TEA == "" || m.REF_RESULT == null ? "未判定"
                    : (percent ? Math.Abs(m.BIAS.Value) : Math.Abs(value - m.REF_RESULT.Value)) <= double.Parse(r["TEA_VALUE"].ToString()) ? "合格" : "不合格";
                return m;
            }).ToList();
        }

        private static string Report(JObject obj, bool converted)
        {
            // caller is the lab returned by Login, and a null result means the login failed.
            string caller = Login(obj), lab = caller;
            if (lab == null) return Fail("验证失败");
            string plan = (string)obj["PLAN_NO"] ?? "";
            // A LAB_NO in the request switches which lab is reported on.
            if (string.IsNullOrEmpty((string)obj["LAB_NO"]) == false) lab = (string)obj["LAB_NO"];
            // The switch is allowed only when CanSeeLab holds for the caller; both refusals give
            // the same message.
            if (!GalvoZa.WebApiCom.UserSession.CanSeeLab(caller, lab, plan)) return Fail("验证失败");
            if (Query("select PLAN_NO from TB_COMPARE_PLAN_INFO where PLAN_NO=@p0", plan).Rows.Count == 0) return Fail("计划不存在！");
            // Equations are loaded in both modes, so the reply always has them under fangcheng,
            // but only the converted mode applies them.
            DataTable eqs = Equations(plan, lab);
            List<ReportModel> rows = Results(plan, lab, converted ? eqs : null);
            // For each item, PASS_RATE is the percent passed, rounded to 2 places. One unjudged
            // row makes the whole item unjudged. Otherwise the integer test passes×100 ≥ count×80
            // decides, so 4 of 5 passes because 400 ≥ 400.
            var summary = rows.GroupBy(r => r.ITEM_ID).Select(g => new
            {
                ITEM_ID = g.Key, N = g.Count(), PASS_NUM = g.Count(r => r.VERDICT == "合格"),
                PASS_RATE = Math.Round(g.Count(r => r.VERDICT == "合格") * 100.0 / g.Count(), 2),
                VERDICT = g.Any(r => r.VERDICT == "未判定") ? "未判定" : g.Count(r => r.VERDICT == "合格") * 100 >= g.Count() * 80 ? "通过" : "不通过"
            });
            // The reply data holds three arrays: rows, equations and summaries.
            var data = new JObject { ["result"] = JArray.FromObject(rows), ["fangcheng"] = JArray.FromObject(eqs), ["summary"] = JArray.FromObject(summary) };
            return GalvoZa.WebApiCom.CommFun.ResponseJson("1", data.ToString(Formatting.None), "获取成功！");
        }

        /// <summary>
        /// 计划报告数据：结果、方程、各项目判定（通过率≥80%为通过）
        /// </summary>
        public async Task<string> GetPlanReport(JObject obj)
        {
            return Report(obj, false);
        }

        /// <summary>
        /// 评估用：结果按实验室的换算方程换算后再判定
        /// </summary>
        public async Task<string> GetPlanReport_2(JObject obj)
        {
            return Report(obj, true);
        }

        public static string SavePic(JObject obj)
        {
            return COMPARE_REPORT.SavePic(obj);
        }

        /// <summary>
        /// 由提交的报告行生成PDF并返回
        /// </summary>
        public static async Task<HttpResponseMessage> CreatePlanReportData(List<ReportModel> models)
        {
            // A null or empty list gives 204 No Content with no body.
            if (models == null || models.Count == 0) return new HttpResponseMessage(HttpStatusCode.NoContent);
            var pdf = new ReportPdf();
            // The title uses the PLAN_NO of the first row only.
            pdf.Title("比对报告 " + models[0].PLAN_NO);
            COMPARE_REPORT.ResultTable(pdf, models);
            var res = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(pdf.ToArray()) };
            // The PDF bytes are sent with the application/pdf content type.
            res.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            return res;
        }
    }
}
