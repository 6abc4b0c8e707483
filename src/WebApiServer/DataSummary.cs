/*
 * Computes the figures for lab validation and for the conversion equation between two labs. Values
 * loads raw QC results through QcData.LoadQcValue, and LotStats narrows QcData's per-sub-lot
 * statistics to the chosen sub-lots; ValidateLab, GetQcData and GetLineData build on these two.
 * GetSampleData reads a plan's patient-sample results for a lab and its provider. MutualCalc takes
 * the outputs of GetQcData, GetSampleData and GetLineData for two labs, pairs them and fits a
 * Deming line. Failures are thrown as exceptions that carry a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 实验室验证与两实验室间的互换方程
    /// </summary>
    public static class DataSummary
    {
        private static DataTable Values(string lab, DateTime start, DateTime end, string item, string instr, string rea, string group, string instrSn)
        {
            return QcData.LoadQcValue(lab, start, end, item, instr, rea, "", group, instrSn, true);
        }

        /// <summary>
        /// 所选质控子批号（'|'或','分隔，空为当天全部）的当天统计
        /// </summary>
        private static DataRow[] LotStats(DataTable values, string lotSubNo)
        {
            // An empty table returns early, before QcData.Stats is called.
            if (values.Rows.Count == 0) return new DataRow[0];
            // Either '|' or ',' separates sub-lots, and empty pieces are dropped; for example,
            // "A|B," gives A and B.
            string[] lots = (lotSubNo ?? "").Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty or null list keeps every sub-lot row. Otherwise a row's LOT_SUB_NO must
            // match a listed one exactly as text.
            return QcData.Stats(values, "LOT_SUB_NO").Select().Where(r => lots.Length == 0 || lots.Contains(r["LOT_SUB_NO"].ToString())).ToArray();
        }

        /// <summary>
        /// 检测系统当天能否上图：每个质控水平做满day次、至少num个水平，且最近jmdpgNum个有质控的日子每个水平CV不超过jmdpgCv%
        /// </summary>
        public static bool ValidateLab(string lab, string qcDate, string item, string instr, string rea, string lotSubNo, string group, string instrSn, string supperProvider, int day, int num, int jmdpgNum, int jmdpgCv)
        {
            // Convert.ToDateTime parses with the current culture. The same day is passed as both
            // start and end.
            DateTime d = Convert.ToDateTime(qcDate);
            DataRow[] today = LotStats(Values(lab, d, d, item, instr, rea, group, instrSn), lotSubNo);
            // Each remaining sub-lot row counts as one QC level.
            if (today.Length < num) throw new Exception(lab + "当天质控水平不足" + num + "个！");
            // Column N of every selected level must reach day, and the first shortfall throws.
            if (today.Any(r => (int)r["N"] < day)) throw new Exception(lab + "当天质控次数不足" + day + "次！");
            // History runs from DateTime.MinValue up to the validated day.
            DataTable history = Values(lab, DateTime.MinValue, d, item, instr, rea, group, instrSn);
            // The distinct QC_DATE values are sorted descending by their text, and the first
            // jmdpgNum are kept as the recent days with QC.
            string[] days = history.AsEnumerable().Select(r => r["QC_DATE"].ToString()).Distinct().OrderByDescending(s => s).Take(jmdpgNum).ToArray();
            // Clone copies only the schema. ImportRow then fills it with the rows of the kept
            // days, so that LotStats recomputes CV across those days together.
            DataTable recent = history.Clone();
            foreach (DataRow r in history.Select().Where(r => days.Contains(r["QC_DATE"].ToString()))) recent.ImportRow(r);
            // CV is compared in percent. For example, with jmdpgCv 5, a CV of 5.2 fails and
            // exactly 5 passes; the first failing sub-lot is named in the error.
            DataRow bad = LotStats(recent, lotSubNo).FirstOrDefault(r => (double)r["CV"] > jmdpgCv);
            if (bad != null) throw new Exception(lab + "近" + jmdpgNum + "天批号" + bad["LOT_SUB_NO"] + "的CV超过" + jmdpgCv + "%！");
            return true;
        }

        /// <summary>
        /// 检测系统当天各质控水平的均值(Item1)与标准差(Item2)：按所选质控子批号（未选时为当天该项目做过的各子批号）排列，本系统没有的为NaN
        /// </summary>
        public static Tuple<double[], double[]> GetQcData(string lab, string date, string lot, string item, string instr, string rea, string group, string instrSn, string provider)
        {
            DateTime d = Convert.ToDateTime(date);
            DataRow[] stats = LotStats(Values(lab, d, d, item, instr, rea, group, instrSn), lot);
            if (stats.Length == 0) throw new Exception(lab + "在" + date + "没有质控数据！");
            // The same sub-lot list is parsed again here to fix the output order.
            string[] lots = (lot ?? "").Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // With no sub-lots given, the order is every sub-lot run that day for the item in
            // TB_IQC_RESULT, not filtered by lab. This keeps two labs' arrays aligned by position
            // for MutualCalc.
            if (lots.Length == 0) lots = Query("select distinct LOT_SUB_NO from qccenter.dbo.TB_IQC_RESULT where QC_DATE=@p0 and ITEM_ID=@p1 order by LOT_SUB_NO", d.ToString("yyyy-MM-dd"), item).AsEnumerable().Select(r => r[0].ToString()).ToArray();
            // Returns the column value of the first row for that sub-lot, or NaN when this lab has
            // none. For example, lots [A,B,C] with statistics only for A and C give means [mA,
            // NaN, mC].
            Func<string, string, double> stat = (l, c) => stats.Where(r => r["LOT_SUB_NO"].ToString() == l).Select(r => (double)r[c]).DefaultIfEmpty(double.NaN).First();
            return Tuple.Create(lots.Select(l => stat(l, "MEAN")).ToArray(), lots.Select(l => stat(l, "SD")).ToArray());
        }

        /// <summary>
        /// 计划中实验室的病人样本结果(Item1)与提供者同一样本的结果(Item2)，项目单位(Item3)，样本号(Item4)；按计划的样本号排列，没有结果的样本为空
        /// </summary>
        public static Tuple<List<double[]>, List<double[]>, string, List<string>> GetSampleData(string plan, string lab, string date, string item, string instr, string rea, string provider)
        {
            // The same plan and item are loaded once for the lab and once for the provider.
            DataTable own = TB_YDYCompare.LoadCompareData(plan, lab, item), reference = TB_YDYCompare.LoadCompareData(plan, provider, item);
            // Only the lab's own results are required; an empty reference leaves empty arrays for
            // the provider.
            if (own.Rows.Count == 0) throw new Exception(lab + "没有病人样本结果！");
            // The plan's sample numbers, sorted, fix the order of both result lists.
            List<string> samples = Query("select YANGBENHAO from TB_COMPARE_PLAN_YBH where PLAN_NO=@p0 order by YANGBENHAO", plan).AsEnumerable().Select(r => r[0].ToString()).ToList();
            // The lot_no column is matched against the sample number, and quotes are doubled for
            // DataTable filter syntax. A sample with no result gives an empty array.
            Func<DataTable, string, double[]> results = (dt, s) => dt.Select("lot_no='" + s.Replace("'", "''") + "'").Select(r => Convert.ToDouble(r["qcresult"])).ToArray();
            // An item not found in TB_ITEM_CENTER gives an empty unit.
            string unit = Query("select ITEM_UNIT from qccenter.dbo.TB_ITEM_CENTER where ITEM_ID=@p0", item).AsEnumerable().Select(r => r[0].ToString()).FirstOrDefault() ?? "";
            return Tuple.Create(samples.Select(s => results(own, s)).ToList(), samples.Select(s => results(reference, s)).ToList(), unit, samples);
        }

        /// <summary>
        /// 检测系统当天的线性水平：各质控子批号均值升序(Item1)及其CV(Item2)
        /// </summary>
        public static Tuple<double[], double[]> GetLineData(string lab, string date, string item, string instr, string rea, string provider)
        {
            DateTime d = Convert.ToDateTime(date);
            // Uses all sub-lots, with group and serial number left empty, and sorts ascending by
            // MEAN so that Item1 starts at the lowest level.
            DataRow[] stats = LotStats(Values(lab, d, d, item, instr, rea, "", ""), "").OrderBy(r => (double)r["MEAN"]).ToArray();
            if (stats.Length == 0) throw new Exception(lab + "在" + date + "没有线性数据！");
            return Tuple.Create(stats.Select(r => (double)r["MEAN"]).ToArray(), stats.Select(r => (double)r["CV"]).ToArray());
        }

        /// <summary>
        /// 两实验室的互换方程 实验室2=a×实验室1+b：由同批号质控均值与同一病人样本均值（两边按同一子批号、同一样本号排列，两边都有的才用）做Deming回归；
        /// 返回 a、b 及两实验室线性水平共同覆盖的实验室1浓度范围（下限、上限）
        /// </summary>
        public static Tuple<double, double, double, double> MutualCalc(Tuple<double[], double[]> qc1, Tuple<List<double[]>, List<double[]>> samples1, string unit, Tuple<double[], double[]> line1,
            Tuple<double[], double[]> qc2, Tuple<List<double[]>, List<double[]>> samples2, Tuple<double[], double[]> line2)
        {
            // QC means are paired by position, then each sample's result averages are paired; Zip
            // stops at the shorter side. An empty sample array averages to NaN through
            // DefaultIfEmpty. A pair with NaN on either side is dropped, since the sum is then
            // NaN; for example, means [1, NaN] against [1.1, 2] keep only (1, 1.1).
            double[][] pairs = qc1.Item1.Zip(qc2.Item1, (a, b) => new[] { a, b })
                .Concat(samples1.Item1.Zip(samples2.Item1, (a, b) => new[] { a.DefaultIfEmpty(double.NaN).Average(), b.DefaultIfEmpty(double.NaN).Average() }))
                .Where(p => !double.IsNaN(p[0] + p[1])).ToArray();
            double[] x = pairs.Select(p => p[0]).ToArray(), y = pairs.Select(p => p[1]).ToArray();
            // At least three common points are needed before fitting.
            if (x.Length < 3) throw new Exception("两实验室共同数据不足，无法计算互换方程！");
            // Index 0 of the result is used as slope a and index 1 as intercept b.
            double[] line = Linear.Deming(x, y);
            double a = Math.Round(line[0], 4), b = Math.Round(line[1], 4);
            // Bounds are in lab-1 units. The lower bound is the larger of lab 1's lowest mean and
            // lab 2's lowest mean mapped back as (y−b)/a, and the upper bound uses the maxima with
            // Min. For example, a=2, b=1, lab-1 means 1..10 and lab-2 means 5..15 give the range
            // 2..7. Unrounded line values feed this, and only the results are rounded to 4 places.
            return Tuple.Create(a, b, Math.Round(Math.Max(line1.Item1.Min(), (line2.Item1.Min() - line[1]) / line[0]), 4), Math.Round(Math.Min(line1.Item1.Max(), (line2.Item1.Max() - line[1]) / line[0]), 4));
        }
    }
}
