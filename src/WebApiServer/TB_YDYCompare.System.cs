/*
 * Answers comparison-plan queries about labs' test systems (item, instrument and reagent per plan)
 * and summarizes their internal QC values. SystemSql is the shared base query: it joins
 * TB_COMPARE_QCSYSTEM to the lab, item, instrument, reagent and plan tables, limited to plans
 * whose DEL_SIGN is 'N'. Each query method appends "and …" conditions and binds @p0, @p1… in order
 * through Query. The QC methods turn a date and IQC_TYPE into a range with IqcRange, load values
 * with QcData.LoadQcValue and group them with QcData.Stats. Methods that take a JObject resolve
 * the caller's lab with Login first and fail when it returns null.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 比对：实验室检测系统与其室内质控
    /// </summary>
    public static partial class TB_YDYCompare
    {
        /// <summary>
        /// The text ends with a space after the where condition, so callers append clauses that
        /// start with "and" directly; appended text can only narrow or order rows of non-deleted
        /// plans.
        /// </summary>
        internal const string SystemSql = @"select t1.*,t2.LAB_NAME,tm.ITEM_CNAME,tr.INSTR_CNAME,te.REA_CNAME,tp.PLAN_NAME,tp.SUPPER_PROVIDER from TB_COMPARE_QCSYSTEM t1
join qccenter.dbo.tb_lab_info t2 on t1.LAB_NO=t2.LAB_NO join qccenter.dbo.TB_ITEM_CENTER tm on tm.ITEM_ID=t1.ITEM_ID
join qccenter.dbo.tb_instrument_center tr on tr.INSTR_ID=t1.INSTR_ID join qccenter.dbo.tb_rea_center te on te.REA_ID=t1.REA_ID
join TB_COMPARE_PLAN_INFO tp on tp.PLAN_NO=t1.PLAN_NO where tp.DEL_SIGN='N' ";

        /// <summary>
        /// 实验室在提供者各计划中的检测系统
        /// </summary>
        public static string GetLabSystem(string uno, string provider)
        {
            // A null provider is bound as an empty string, so it matches only plans whose
            // SUPPER_PROVIDER is empty.
            return Ok(Query(SystemSql + "and t1.LAB_NO=@p0 and tp.SUPPER_PROVIDER=@p1 order by t1.PLAN_NO,t1.ITEM_ID", uno, provider ?? ""));
        }

        /// <summary>
        /// 同上，限2024年建立的计划
        /// </summary>
        public static string GetLabSystem2024(string uno, string provider)
        {
            // Same as GetLabSystem but also bounded by CREATE_DATE to one fixed calendar year; the
            // upper bound of 23:59:59 lets plans created during the last day still match.
            return Ok(Query(SystemSql + "and t1.LAB_NO=@p0 and tp.SUPPER_PROVIDER=@p1 and tp.CREATE_DATE>='2024-01-01' and tp.CREATE_DATE<='2024-12-31 23:59:59' order by t1.PLAN_NO,t1.ITEM_ID", uno, provider ?? ""));
        }

        /// <summary>
        /// 日期范围：IQC_TYPE为month时为该日期所在月，否则为当天
        /// </summary>
        internal static DateTime[] IqcRange(string qcDate, string iqcType)
        {
            // Convert.ToDateTime throws FormatException for unparsable text and returns
            // DateTime.MinValue for null.
            DateTime d = Convert.ToDateTime(qcDate);
            // For "month" the range runs from the first to the last day of d's month: d on the
            // 20th of a 29-day February gives AddDays(-19) = the 1st, then
            // AddMonths(1).AddDays(-1) = the 29th. Any other IQC_TYPE, null included, gives d to
            // d, and the comparison is case-sensitive.
            return iqcType == "month" ? new[] { d.AddDays(1 - d.Day), d.AddDays(1 - d.Day).AddMonths(1).AddDays(-1) } : new[] { d, d };
        }

        /// <summary>
        /// 检测系统某日（或当月）各质控子批号的统计
        /// </summary>
        public static string GetIQCinfo(string uno, string group, string item, string instr, string instrSn, string rea, string qcDate, string iqcType)
        {
            // There is no Login here: uno goes straight to LoadQcValue, and Stats then yields one
            // row per LOT_SUB_NO.
            DateTime[] range = IqcRange(qcDate, iqcType);
            DataTable v = QcData.LoadQcValue(uno, range[0], range[1], item, instr, rea, "", group, instrSn, true);
            // The failure text is prefixed with the raw qcDate string.
            return v.Rows.Count == 0 ? Fail(qcDate + "没有室内质控数据！") : Ok(QcData.Stats(v, "LOT_SUB_NO"));
        }

        /// <summary>
        /// 同一计划同一项目其他实验室的检测系统
        /// </summary>
        public static string GetOtherLabSystemInfo(JObject obj)
        {
            string lab = Login(obj);
            if (lab == null) return Fail("验证失败");
            // Excludes the caller's own lab; a missing PLAN_NO or ITEM_ID is bound as an empty
            // string.
            return Ok(Query(SystemSql + "and t1.PLAN_NO=@p0 and t1.ITEM_ID=@p1 and t1.LAB_NO<>@p2 order by t1.LAB_NO", (string)obj["PLAN_NO"] ?? "", (string)obj["ITEM_ID"] ?? "", lab));
        }

        /// <summary>
        /// 提供者的计划（列表栏）
        /// </summary>
        public static string LoadBanner(string provider)
        {
            // LAB_NUM counts the plan's participating-lab rows with a correlated subquery; the
            // newest plans come first.
            return Ok(Query(@"select t1.PLAN_NO,t1.PLAN_NAME,t1.START_DATE,t1.END_DATE,t1.STATUS,(select count(*) from TB_COMPARE_PLAN_VS_LAB t2 where t2.PLAN_NO=t1.PLAN_NO) as LAB_NUM
from TB_COMPARE_PLAN_INFO t1 where t1.DEL_SIGN='N' and t1.SUPPER_PROVIDER=@p0 order by t1.CREATE_DATE desc", provider ?? ""));
        }

        /// <summary>
        /// 实验室（LAB_NO，缺省为本实验室；其他实验室只有计划提供者可以查看）在计划中的检测系统与样本结果
        /// </summary>
        public static string getLAbCompareInfo(JObject obj)
        {
            string caller = Login(obj), lab = caller;
            if (lab == null) return Fail("验证失败");
            // Only a non-empty LAB_NO replaces the caller's lab, so an empty string still means
            // the caller.
            if (!string.IsNullOrEmpty((string)obj["LAB_NO"])) lab = (string)obj["LAB_NO"];
            string plan = (string)obj["PLAN_NO"] ?? "";
            // The check runs after the override, so permission is decided for the lab actually
            // queried, even when it is the caller's own.
            if (!GalvoZa.WebApiCom.UserSession.CanSeeLab(caller, lab, plan)) return Fail("验证失败");
            // Returns two named tables: "system" holds the lab's systems in the plan and "result"
            // its sample results per item and lot.
            return OkTables("system", Query(SystemSql + "and t1.PLAN_NO=@p0 and t1.LAB_NO=@p1", plan, lab),
                "result", Query("select ITEM_ID,lot_no,qcresult,STATUS from TB_COMPARE_LAB_RESULT where PLAN_NO=@p0 and LAB_NO=@p1 order by ITEM_ID,lot_no", plan, lab));
        }

        /// <summary>
        /// 桌面端：检测系统各日（IQC_TYPE为month时各月）各质控子批号的统计
        /// </summary>
        public static string GetLabBehaviorForDeskTop(string uno, string group, string item, string instr, string rea, string iqcType)
        {
            // The MinValue to MaxValue range loads the system's values for all dates; instrSn is
            // passed empty here.
            DataTable v = QcData.LoadQcValue(uno, DateTime.MinValue, DateTime.MaxValue, item, instr, rea, "", group, "", true);
            if (v.Rows.Count == 0) return Fail("没有比对数据！");
            // For "month", the first seven characters of the date text replace QC_DATE, so text in
            // YYYY-MM-DD form collapses to YYYY-MM and Stats groups by month instead of day.
            if (iqcType == "month")
                foreach (DataRow r in v.Rows) r["QC_DATE"] = r["QC_DATE"].ToString().Substring(0, 7);
            // Produces one output row per date (or month) and sub-lot pair.
            return Ok(QcData.Stats(v, "QC_DATE", "LOT_SUB_NO"));
        }

        /// <summary>
        /// 检测系统的线性数据：各质控子批号为一个水平，按均值排序
        /// </summary>
        public static async Task<string> LoadLinearData(JObject obj)
        {
            string lab = Login(obj);
            if (lab == null) return Fail("验证失败");
            DateTime[] range = IqcRange((string)obj["QC_DATE"], (string)obj["IQC_TYPE"]);
            // Fields missing from obj reach LoadQcValue as null.
            DataTable v = QcData.LoadQcValue(lab, range[0], range[1], (string)obj["ITEM_ID"], (string)obj["INSTR_ID"], (string)obj["REA_ID"], "", (string)obj["GROUP_NO"], (string)obj["INSTR_SN"], true);
            if (v.Rows.Count == 0) return Fail("没有线性数据！");
            // Each sub-lot is one level of the linearity data.
            DataTable levels = QcData.Stats(v, "LOT_SUB_NO");
            // Sorting the DefaultView does not reorder the table's rows; ToTable copies them in
            // ascending MEAN order, and that copy is what Ok receives.
            levels.DefaultView.Sort = "MEAN";
            return Ok(levels.DefaultView.ToTable());
        }
    }

    /// <summary>
    /// 检测系统
    /// </summary>
    public static partial class TB_COMPARE_QCSYSTEM
    {
        /// <summary>
        /// 本实验室检测系统（可限计划）的质控指标：system表与iqc表（QC_DATE当天或IQC_TYPE为month时当月，
        /// 同一检测系统在多个计划中只统计一次，每个检测系统每个质控子批号一行）
        /// </summary>
        public static DataSet GetLabQcSystem(JObject obj)
        {
            // Returns a DataSet rather than a response string; callers read a failure from the
            // ExtendedProperties "status" and "msg".
            var ds = new DataSet();
            string lab = Login(obj);
            if (lab == null)
            {
                // On a failed Login the set carries status "0" and no tables.
                ds.ExtendedProperties["status"] = "0";
                ds.ExtendedProperties["msg"] = "验证失败";
                return ds;
            }
            // (@p1='' or …) makes the plan filter optional: a missing or empty PLAN_NO selects the
            // lab's systems in every non-deleted plan. Copy gives a table owned by no DataSet,
            // since a DataTable can belong to only one.
            DataTable sys = Query(TB_YDYCompare.SystemSql + "and t1.LAB_NO=@p0 and (@p1='' or t1.PLAN_NO=@p1) order by t1.PLAN_NO,t1.ITEM_ID", lab, (string)obj["PLAN_NO"] ?? "").Copy();
            sys.TableName = "system";
            ds.Tables.Add(sys);
            DateTime[] range = TB_YDYCompare.IqcRange((string)obj["QC_DATE"], (string)obj["IQC_TYPE"]);
            // 1=0 returns no rows but keeps the TB_IQC_RESULT schema, giving a template that the
            // merges below accumulate into.
            DataTable values = Query("select * from qccenter.dbo.TB_IQC_RESULT where 1=0");
            // The distinct projection over the five system keys means a system listed under
            // several plans is loaded once, so its values are not counted twice.
            foreach (DataRow s in sys.DefaultView.ToTable(true, "ITEM_ID", "INSTR_ID", "REA_ID", "GROUP_NO", "INSTR_SN").Rows)
                values.Merge(QcData.LoadQcValue(lab, range[0], range[1], s["ITEM_ID"].ToString(), s["INSTR_ID"].ToString(), s["REA_ID"].ToString(), "", s["GROUP_NO"].ToString(), s["INSTR_SN"].ToString(), true));
            // With no values at all, iqc is an empty table without columns instead of Stats
            // output.
            DataTable iqc = values.Rows.Count == 0 ? new DataTable() : QcData.Stats(values, "ITEM_ID", "INSTR_ID", "REA_ID", "GROUP_NO", "INSTR_SN", "LOT_SUB_NO");
            iqc.TableName = "iqc";
            ds.Tables.Add(iqc);
            return ds;
        }
    }
}
