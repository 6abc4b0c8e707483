/*
 * Reads internal QC results from TB_IQC_RESULT and summarises them. LoadQcDayMean returns
 * per-sub-lot daily means limited to a given list, and LoadQcValue returns the raw results of one
 * test system over a date range. Stats groups such a raw table and adds N, MEAN, SD and CV
 * columns; YDYLineAndFangCheng.DayStats chains LoadQcValue into Stats.
 */
using System;
using System.Data;
using System.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 室内质控数据
    /// </summary>
    public static class QcData
    {
        /// <summary>
        /// 某日各质控子批号的均值（lot_sub_no, mean），lotSubNos逗号分隔
        /// </summary>
        public static DataTable LoadQcDayMean(string lab, string date, string lotSubNos, string item, string instr, string rea)
        {
            DataTable dt = Query(@"select LOT_SUB_NO as lot_sub_no,avg(QC_VALUE) as mean,count(*) as num from qccenter.dbo.TB_IQC_RESULT
where LAB_NO=@p0 and QC_DATE=@p1 and ITEM_ID=@p2 and INSTR_ID=@p3 and REA_ID=@p4 group by LOT_SUB_NO order by LOT_SUB_NO", lab, date, item, instr, rea);
            // Rows whose sub-lot is not in the comma-separated list are removed. A null or empty
            // lotSubNos splits into one empty entry, so only rows with an empty sub-lot remain.
            string[] lots = (lotSubNos ?? "").Split(',');
            // dt.Select() returns a separate array of rows, which is what allows rows to be
            // removed from the table during this loop.
            foreach (DataRow r in dt.Select().Where(r => !lots.Contains(r["lot_sub_no"].ToString())))
                dt.Rows.Remove(r);
            return dt;
        }

        /// <summary>
        /// 检测系统在日期范围内的质控结果；子批号、质控组、仪器序列号为空时不限
        /// </summary>
        public static DataTable LoadQcValue(string lab, DateTime start, DateTime end, string item, string instr, string rea, string lotSubNo, string group, string instrSn, bool flag)
        {
            // Dates are sent as yyyy-MM-dd text and both ends of the range are inclusive. An empty
            // sub-lot, group or serial number matches every row.
            return Query(@"select * from qccenter.dbo.TB_IQC_RESULT where LAB_NO=@p0 and QC_DATE>=@p1 and QC_DATE<=@p2 and ITEM_ID=@p3 and INSTR_ID=@p4 and REA_ID=@p5
and (@p6='' or LOT_SUB_NO=@p6) and (@p7='' or GROUP_NO=@p7) and (@p8='' or INSTR_SN=@p8) order by QC_DATE,LOT_SUB_NO,QC_TIME",
                lab, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"), item, instr, rea, lotSubNo ?? "", group ?? "", instrSn ?? "");
        }

        /// <summary>
        /// 按给定列分组统计质控结果：N、MEAN、SD、CV(%)
        /// </summary>
        public static DataTable Stats(DataTable values, params string[] groupCols)
        {
            // Produces one output row for each distinct combination of the group columns.
            DataTable dt = new DataView(values).ToTable(true, groupCols);
            dt.Columns.Add("N", typeof(int));
            foreach (string c in new[] { "MEAN", "SD", "CV" }) dt.Columns.Add(c, typeof(double));
            foreach (DataRow g in dt.Rows)
            {
                // Source rows are matched to a group by Equals on every group column, and QC_VALUE
                // must convert to double.
                double[] v = values.AsEnumerable().Where(r => groupCols.All(c => Equals(r[c], g[c]))).Select(r => Convert.ToDouble(r["QC_VALUE"])).ToArray();
                // Uses the sample SD with n − 1, so a single value gives SD 0. Example: 9, 10 and
                // 11 give mean 10, SD 1 and CV 10%.
                double mean = v.Average(), sd = v.Length > 1 ? Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / (v.Length - 1)) : 0;
                g["N"] = v.Length; g["MEAN"] = Math.Round(mean, 4); g["SD"] = Math.Round(sd, 4); g["CV"] = mean == 0 ? 0 : Math.Round(sd / mean * 100, 2);
            }
            return dt;
        }
    }
}
