/*
 * For one plan, item, QC date and optional QC group, computes a conversion line for each test
 * system against the plan's reference lab. It takes the systems with QC that day and uses DayStats
 * to get daily N, mean and CV per sub-lot for each system and for the reference. It flags lots
 * that miss the run-count or CV limits set in the reference lab's IQC settings, then fits the
 * reference means on the system means by least squares. Results are returned as JSON strings in a
 * tuple, which TB_YDYCompare uses to save or return equations.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 连线图与换算方程：各检测系统的质控均值对参考实验室（计划的SUPPER_PROVIDER）同批号质控均值拟合 Y=aX+b
    /// </summary>
    public class YDYLineAndFangCheng
    {
        /// <summary>
        /// Identity columns copied into every line entry and QC entry, so each system row must
        /// contain all of them.
        /// </summary>
        private static readonly string[] Keys = { "LAB_NO", "PLAN_NO", "ITEM_ID", "INSTR_ID", "REA_ID", "INSTR_SN", "GROUP_NO" };

        /// <summary>
        /// 返回：Item1 连线图图片路径，Item2 各系统连线数据(JSON数组)，Item3 质控不合格的系统(JSON数组，全部合格为"[]")，
        /// Item4 系统数，Item5 质控错误，Item6 连线错误；当天没有检测系统有质控数据时没有连线，参考实验室没有质控数据时各连线带此错误
        /// </summary>
        public async Task<Tuple<string, string, string, string, List<string>, List<string>>> YDYLine(JObject obj)
        {
            string plan = (string)obj["PLAN_NO"], item = (string)obj["ITEM_ID"], qcDate = (string)obj["QC_DATE"], group = (string)obj["GROUP_NO"] ?? "";
            // A plan with no row gives null and the exception below. A null SUPPER_PROVIDER
            // converts to an empty string.
            string reference = ServerComm.Query("select SUPPER_PROVIDER from TB_COMPARE_PLAN_INFO where PLAN_NO=@p0", plan ?? "").AsEnumerable().Select(r => r[0].ToString()).FirstOrDefault();
            if (reference == null) throw new Exception("计划不存在！");
            DataTable systems = TB_YDYCompare.GetLabSystemByITEM_IDNew(item, qcDate, reference, plan).Item1;
            // The group filter uses DataTable expression syntax with single quotes doubled; an
            // empty group keeps all rows.
            DataRow[] rows = systems.Select(group == "" ? "" : "GROUP_NO='" + group.Replace("'", "''") + "'");
            string path = "Data/Report/" + reference + "/" + reference + "_" + plan + "_" + item + "_" + qcDate + ".png";
            if (rows.Length == 0) return Tuple.Create(path, "[]", "[]", "0", new List<string>(), new List<string> { qcDate + "当天没有符合条件的连线！" });
            // The reference is looked for only among the systems that have QC that day, so a
            // reference with no QC leaves refRow null.
            DataRow refRow = rows.FirstOrDefault(r => r["LAB_NO"].ToString() == reference);

            DataTable set = TB_HRSET.GetValue("IQC", reference);
            // Reads HR_VALUE for the given hr_type from the reference lab's IQC settings, or uses
            // the default when there is none. With no settings, a lot needs at least 1 run and any
            // CV up to 100% passes.
            Func<string, double, double> setting = (type, def) => set.Select("hr_type='" + type + "'").Select(r => double.Parse(r["HR_VALUE"].ToString())).DefaultIfEmpty(def).First();
            double minTimes = setting("IQC_QCTIMES_DAY", 1), maxCv = setting("IQC_JMDPG_CV", 100);
            Dictionary<string, DataRow> refMeans = refRow == null ? new Dictionary<string, DataRow>() : DayStats(refRow, qcDate);
            // Without LOT_SUB_NO, the lots are those the reference has that day. A given list is
            // pipe-separated, for example "A|B".
            string[] lots = string.IsNullOrEmpty((string)obj["LOT_SUB_NO"]) ? refMeans.Keys.ToArray() : ((string)obj["LOT_SUB_NO"]).Split('|');

            var lines = new JArray();
            var iqcs = new JArray();
            var iqcErrors = new List<string>();
            var lineErrors = new List<string>();
            bool allIqcOk = true;
            foreach (DataRow sys in rows)
            {
                Dictionary<string, DataRow> means = DayStats(sys, qcDate);
                var erriqc = new JArray();
                foreach (string lot in lots)
                {
                    // The checks run in order, and only the first one that fails is reported for
                    // each lot.
                    if (!means.ContainsKey(lot)) erriqc.Add(new JObject { ["erriqc"] = "批号" + lot + "当天没有质控数据" });
                    else if ((int)means[lot]["N"] < minTimes) erriqc.Add(new JObject { ["erriqc"] = "批号" + lot + "当天质控次数不足" + minTimes + "次" });
                    else if ((double)means[lot]["CV"] > maxCv) erriqc.Add(new JObject { ["erriqc"] = "批号" + lot + "当天CV超过" + maxCv + "%" });
                }
                // Points come from the lots present for both this system and the reference,
                // whether or not those lots passed the QC checks above.
                string[] used = lots.Where(l => means.ContainsKey(l) && refMeans.ContainsKey(l)).ToArray();
                // x holds the system's means and y the reference's, so the equation converts this
                // system's values to the reference scale.
                double[] x = used.Select(l => (double)means[l]["MEAN"]).ToArray(), y = used.Select(l => (double)refMeans[l]["MEAN"]).ToArray();
                var errline = new JArray();
                string fangcheng = "";
                if (refRow == null) errline.Add(new JObject { ["errline"] = qcDate + "参考实验室没有质控数据" });
                else if (used.Length < 2) errline.Add(new JObject { ["errline"] = "有效质控水平不足2个，无法计算方程" });
                else
                {
                    // Example: system means 10 and 20 against reference means 11 and 21 give slope
                    // 1 and intercept 1, written as 1X+1.
                    double[] fit = Linear.LeastSquares(x, y);
                    double slope = fit[0], intercept = fit[1];
                    // A non-positive slope is reported as an error, but the equation text is still
                    // filled in.
                    if (slope <= 0) errline.Add(new JObject { ["errline"] = "方程斜率异常" });
                    // A negative intercept brings its own minus sign, so only a non-negative
                    // intercept gets a +.
                    fangcheng = slope.ToString("0.####") + "X" + (intercept < 0 ? "" : "+") + intercept.ToString("0.####");
                }
                JObject line = new JObject();
                // These display columns must exist on the system rows, in addition to Keys.
                foreach (string k in Keys.Concat(new[] { "LAB_NAME", "INSTR_CNAME", "REA_CNAME", "LAB_POSITION", "LAB_POSITION_X", "LAB_POSITION_Y", "ISPLAN_PROVIDER" }))
                    line[k] = sys[k].ToString();
                line["fangcheng"] = fangcheng;
                line["ISLINE_DATE_OK"] = errline.Count == 0 ? "Y" : "N";
                line["LINE_DATE_MSG"] = errline;
                line["points"] = new JArray(x.Select((v, i) => new JArray(v, y[i])));
                lines.Add(line);
                lineErrors.AddRange(errline.Select(e => sys["LAB_NO"] + ":" + e["errline"]));
                JObject iqc = new JObject();
                foreach (string k in Keys) iqc[k] = sys[k].ToString();
                iqc["fangcheng"] = fangcheng;
                // isok requires both clean QC and a clean line. When QC is clean, the line errors
                // are copied in as erriqc messages.
                iqc["isok"] = erriqc.Count == 0 && errline.Count == 0 ? "Y" : "N";
                iqc["LINE_DATE_MSG"] = erriqc.Count > 0 ? erriqc : new JArray(errline.Select(e => new JObject { ["erriqc"] = e["errline"] }));
                iqcs.Add(iqc);
                // Only QC errors decide whether Item3 is returned; line errors alone leave it as
                // [].
                allIqcOk &= erriqc.Count == 0;
                iqcErrors.AddRange(erriqc.Select(e => sys["LAB_NO"] + ":" + e["erriqc"]));
            }
            return Tuple.Create(path, lines.ToString(Formatting.None), allIqcOk ? "[]" : iqcs.ToString(Formatting.None), rows.Length.ToString(), iqcErrors, lineErrors);
        }

        /// <summary>
        /// 检测系统当天各质控子批号的统计
        /// </summary>
        private static Dictionary<string, DataRow> DayStats(DataRow sys, string qcDate)
        {
            // qcDate is parsed with the current culture and used as both the start and the end of
            // the range.
            DateTime d = Convert.ToDateTime(qcDate);
            DataTable v = QcData.LoadQcValue(sys["LAB_NO"].ToString(), d, d, sys["ITEM_ID"].ToString(), sys["INSTR_ID"].ToString(), sys["REA_ID"].ToString(), "", sys["GROUP_NO"].ToString(), sys["INSTR_SN"].ToString(), true);
            // No results give an empty dictionary. Otherwise there is one Stats row per sub-lot,
            // keyed by LOT_SUB_NO, with N as int and MEAN, SD and CV as double, which the casts in
            // YDYLine rely on.
            return v.Rows.Count == 0 ? new Dictionary<string, DataRow>() : QcData.Stats(v, "LOT_SUB_NO").AsEnumerable().ToDictionary(r => r["LOT_SUB_NO"].ToString());
        }
    }
}
