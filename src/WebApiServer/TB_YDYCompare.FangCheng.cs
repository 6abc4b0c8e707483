/*
 * Builds, stores and serves daily conversion equations (Y = aX + b) that map each test system's QC
 * onto the plan's reference lab. calcFangCheng runs YDYLineAndFangCheng.YDYLine for each plan and
 * QC group of a provider and item, then writes one TB_LAB_QC_DATE_FANGCHENG row per system, with a
 * blank equation when checks fail. checkQCData writes IsNull=1 rows for systems with no QC that
 * day, and both replace earlier rows with the same key. getallfangcheng and GetFangCheng read the
 * stored rows, while GetFangCheng202506 computes the equation on demand.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 比对：换算方程
    /// </summary>
    public static partial class TB_YDYCompare
    {
        internal const string HasIqcSql = " and exists(select 'X' from qccenter.dbo.TB_IQC_RESULT q where q.LAB_NO=t1.LAB_NO and q.ITEM_ID=t1.ITEM_ID and q.INSTR_ID=t1.INSTR_ID and q.REA_ID=t1.REA_ID and q.GROUP_NO=t1.GROUP_NO and q.INSTR_SN=t1.INSTR_SN and q.QC_DATE=@p2)";

        /// <summary>
        /// 计划中该项目当天有质控数据的检测系统；Item2为参考实验室
        /// </summary>
        public static Tuple<DataTable, string> GetLabSystemByITEM_IDNew(string item, string qcDate, string supperProvider, string plan)
        {
            // The appended text starts with "and" and has no leading space, so SystemSql must end
            // inside a where clause followed by whitespace.
            DataTable dt = Query(SystemSql + "and t1.PLAN_NO=@p0 and t1.ITEM_ID=@p1" + HasIqcSql + " order by t1.LAB_NO", plan ?? "", item ?? "", qcDate ?? "");
            dt.Columns.Add("ISPLAN_PROVIDER");
            // Marks the provider's own system. GetLabSystemByITEM_ID passes an empty provider, so
            // every row there is marked N unless its LAB_NO is empty.
            foreach (DataRow r in dt.Rows) r["ISPLAN_PROVIDER"] = r["LAB_NO"].ToString() == supperProvider ? "Y" : "N";
            return Tuple.Create(dt, supperProvider);
        }

        /// <summary>
        /// 计划中该项目当天有质控数据的检测系统
        /// </summary>
        public static DataTable GetLabSystemByITEM_ID(string item, string qcDate, string plan)
        {
            return GetLabSystemByITEM_IDNew(item, qcDate, "", plan).Item1;
        }

        /// <summary>
        /// 计划中已提交结果的实验室
        /// </summary>
        public static DataTable Get_YDY_CompareLABInfo(string item, string plan)
        {
            return Query(@"select t1.LAB_NO,t2.LAB_NAME,t1.PLAN_NO from TB_COMPARE_PLAN_VS_LAB t1,qccenter.dbo.tb_lab_info t2,TB_COMPARE_PLAN_ITEM t3
where t1.LAB_NO=t2.LAB_NO and t3.PLAN_NO=t1.PLAN_NO and t1.STATUS='1' and t1.PLAN_NO=@p0 and t3.ITEM_ID=@p1 order by t1.LAB_NO", plan ?? "", item ?? "");
        }

        /// <summary>
        /// 提供者含该项目的计划中已提交结果的实验室
        /// </summary>
        public static DataTable Get_YDY_CompareLABInfoNew(string lab, string item, string provider)
        {
            return Query(@"select distinct t2.LAB_NO,t3.LAB_NAME,t1.PLAN_NO from TB_COMPARE_PLAN_INFO t1,TB_COMPARE_PLAN_VS_LAB t2,qccenter.dbo.tb_lab_info t3,TB_COMPARE_PLAN_ITEM t4
where t1.PLAN_NO=t2.PLAN_NO and t2.LAB_NO=t3.LAB_NO and t4.PLAN_NO=t1.PLAN_NO and t1.DEL_SIGN='N' and t2.STATUS='1' and t1.SUPPER_PROVIDER=@p0 and t4.ITEM_ID=@p1 order by t2.LAB_NO", provider ?? "", item ?? "");
        }

        /// <summary>
        /// 提供者各计划中该项目的质控组
        /// </summary>
        private static DataTable PlanGroups(string provider, string item)
        {
            // Returns distinct plan and group pairs; calcFangCheng runs one line calculation for
            // each pair.
            return Query("select distinct t1.PLAN_NO,t1.GROUP_NO from TB_COMPARE_QCSYSTEM t1,TB_COMPARE_PLAN_INFO tp where tp.PLAN_NO=t1.PLAN_NO and tp.DEL_SIGN='N' and tp.SUPPER_PROVIDER=@p0 and t1.ITEM_ID=@p1", provider ?? "", item ?? "");
        }

        private static void SaveFangCheng(string qcDate, string provider, JObject sys, string isNull, string fangcheng, string errMsg)
        {
            // The eight key values fill @p0 to @p7, and in the insert the provider also serves as
            // CREATOR.
            object[] key = { qcDate, (string)sys["LAB_NO"], (string)sys["ITEM_ID"], (string)sys["GROUP_NO"], (string)sys["INSTR_ID"], (string)sys["REA_ID"], (string)sys["INSTR_SN"], provider };
            // Example: "1.02X+0.5" splits into "1.02" and "+0.5", and the + is dropped so 0.5 is
            // stored. "0.98X-0.3" keeps its "-0.3". An empty equation stores an empty slope and
            // intercept.
            string[] f = string.IsNullOrEmpty(fangcheng) ? new[] { "", "" } : fangcheng.Split('X');
            // The delete followed by the insert replaces any earlier row for this date, system and
            // provider, so rerunning a day overwrites the row rather than adding a second one.
            Exec("delete from TB_LAB_QC_DATE_FANGCHENG where qc_date=@p0 and lab_no=@p1 and item_id=@p2 and group_no=@p3 and instr_id=@p4 and rea_id=@p5 and instr_sn=@p6 and SupperProvider=@p7", key);
            // Parameters @p8 to @p12 are the slope, intercept, error text, plan number and IsNull;
            // IsTarget is fixed at 1.
            Exec(@"insert into TB_LAB_QC_DATE_FANGCHENG(QC_DATE,LAB_NO,ITEM_ID,group_no,instr_id,rea_id,instr_sn,SupperProvider,CREATOR,Slope,Intercept,ErrMsg,PLAN_NO,CREATE_DATE,IsNull,IsTarget)
values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p7,@p8,@p9,@p10,@p11,getdate(),@p12,1)", key.Concat(new object[] { f[0], f[1].Replace("+", ""), errMsg, (string)sys["PLAN_NO"], isNull }).ToArray());
        }

        /// <summary>
        /// 计算并保存提供者各计划中该项目当天各检测系统的换算方程
        /// </summary>
        public static async Task calcFangCheng(string lab, string provider, string token, string uno, string qcDate, string item)
        {
            foreach (DataRow g in PlanGroups(provider, item).Rows)
            {
                // Groups are awaited one at a time. If YDYLine throws, for example on a missing
                // plan, the loop stops and later groups are not processed.
                var line = await new YDYLineAndFangCheng().YDYLine(new JObject { ["PLAN_NO"] = g["PLAN_NO"].ToString(), ["ITEM_ID"] = item, ["QC_DATE"] = qcDate, ["GROUP_NO"] = g["GROUP_NO"].ToString() });
                JArray iqc = JArray.Parse(line.Item3);
                foreach (JObject sys in JArray.Parse(line.Item2))
                {
                    // Item3 holds per-system QC entries only when some system failed QC, and is []
                    // otherwise, so check is null when every system passed. Systems are matched by
                    // lab and instrument only.
                    JObject check = (JObject)iqc.FirstOrDefault(i => (string)i["LAB_NO"] == (string)sys["LAB_NO"] && (string)i["INSTR_ID"] == (string)sys["INSTR_ID"]);
                    // When a QC entry exists, its isok already requires both clean QC and a clean
                    // line. Without one, only the line status counts.
                    bool ok = check == null ? (string)sys["ISLINE_DATE_OK"] == "Y" : (string)check["isok"] == "Y";
                    string err = string.Join(",", check == null ? sys["LINE_DATE_MSG"].Select(e => (string)e["errline"]) : check["LINE_DATE_MSG"].Select(e => (string)e["erriqc"]));
                    // A failing system is still saved, with an empty slope and intercept and the
                    // joined messages in ErrMsg.
                    SaveFangCheng(qcDate, provider, sys, "0", ok ? (string)sys["fangcheng"] : "", err);
                }
            }
        }

        /// <summary>
        /// 检查提供者各计划中该项目当天哪些检测系统没有做质控，记为无数据(IsNull=1)
        /// </summary>
        public static async Task checkQCData(string lab, string provider, string token, string uno, string qcDate, string item)
        {
            // all lists every system in the provider's plans for this item. done keeps those that
            // have QC on qcDate, which is bound as @p2 for HasIqcSql.
            DataTable all = Query(SystemSql + "and tp.SUPPER_PROVIDER=@p0 and t1.ITEM_ID=@p1", provider ?? "", item ?? "");
            DataTable done = Query(SystemSql + "and tp.SUPPER_PROVIDER=@p0 and t1.ITEM_ID=@p1" + HasIqcSql, provider ?? "", item ?? "", qcDate ?? "");
            foreach (DataRow sys in all.Rows)
                if (!done.AsEnumerable().Any(d => d["PLAN_NO"].Equals(sys["PLAN_NO"]) && d["LAB_NO"].Equals(sys["LAB_NO"]) && d["INSTR_ID"].Equals(sys["INSTR_ID"]) && d["REA_ID"].Equals(sys["REA_ID"])))
                    SaveFangCheng(qcDate, provider, JObject.FromObject(new { LAB_NO = sys["LAB_NO"], ITEM_ID = sys["ITEM_ID"], GROUP_NO = sys["GROUP_NO"], INSTR_ID = sys["INSTR_ID"], REA_ID = sys["REA_ID"], INSTR_SN = sys["INSTR_SN"], PLAN_NO = sys["PLAN_NO"] }),
                        "1", "", qcDate + "没有做质控");
        }

        /// <summary>
        /// 已保存的换算方程：日期范围与检测系统条件（空为不限）
        /// </summary>
        public static async Task<string> getallfangcheng(string lab, string provider, string token, string uno, string start, string end, string group, string item, string instr, string instrSn, string rea)
        {
            // Dates are compared as the strings given, and empty filters match everything. The
            // inner joins drop rows whose lab, item, instrument or reagent has no matching name
            // row.
            return Ok(Query(@"select t1.*,tb.LAB_NAME,tm.ITEM_CNAME,tr.INSTR_CNAME,te.REA_CNAME from TB_LAB_QC_DATE_FANGCHENG t1 join qccenter.dbo.tb_lab_info tb on tb.LAB_NO=t1.LAB_NO
join qccenter.dbo.TB_ITEM_CENTER tm on tm.ITEM_ID=t1.ITEM_ID join qccenter.dbo.tb_instrument_center tr on tr.INSTR_ID=t1.instr_id join qccenter.dbo.tb_rea_center te on te.REA_ID=t1.rea_id
where t1.SupperProvider=@p0 and t1.QC_DATE>=@p1 and t1.QC_DATE<=@p2 and (@p3='' or t1.group_no=@p3) and (@p4='' or t1.ITEM_ID=@p4) and (@p5='' or t1.instr_id=@p5)
and (@p6='' or t1.instr_sn=@p6) and (@p7='' or t1.rea_id=@p7) order by t1.QC_DATE,t1.LAB_NO", provider ?? "", start ?? "", end ?? "", group ?? "", item ?? "", instr ?? "", instrSn ?? "", rea ?? ""));
        }
    }

    public static partial class TB_COMPARE_QCSYSTEM
    {
        /// <summary>
        /// 检测系统（LAB_NO缺省为本实验室）某日已保存的换算方程
        /// </summary>
        public static string GetFangCheng(JObject obj)
        {
            string lab = Login(obj);
            if (lab == null) return Fail("验证失败");
            // A LAB_NO in the request replaces the logged-in lab. Rows with IsNull=1, days with no
            // QC, are excluded.
            DataTable dt = Query("select * from TB_LAB_QC_DATE_FANGCHENG where LAB_NO=@p0 and ITEM_ID=@p1 and instr_id=@p2 and rea_id=@p3 and QC_DATE=@p4 and [IsNull]=0",
                (string)obj["LAB_NO"] ?? lab, (string)obj["ITEM_ID"] ?? "", (string)obj["INSTR_ID"] ?? "", (string)obj["REA_ID"] ?? "", (string)obj["QC_DATE"] ?? "");
            return dt.Rows.Count == 0 ? Fail(obj["QC_DATE"] + "没有换算方程！") : Ok(dt);
        }

        /// <summary>
        /// 2025-06起：按当天质控即时计算检测系统的换算方程
        /// </summary>
        public static string GetFangCheng202506(JObject obj)
        {
            string lab = Login(obj);
            if (lab == null) return Fail("验证失败");
            try
            {
                // .Result blocks on the async call, so an exception thrown inside it arrives
                // wrapped in an AggregateException.
                JArray lines = JArray.Parse(new YDYLineAndFangCheng().YDYLine(obj).Result.Item2);
                // The system is picked by lab, instrument and reagent. Several matches, such as
                // several serial numbers, are all returned.
                var sys = lines.Where(l => (string)l["LAB_NO"] == ((string)obj["LAB_NO"] ?? lab) && (string)l["INSTR_ID"] == (string)obj["INSTR_ID"] && (string)l["REA_ID"] == (string)obj["REA_ID"]).ToArray();
                return sys.Length == 0 ? Fail(obj["QC_DATE"] + "没有换算方程！") : GalvoZa.WebApiCom.CommFun.ResponseJson("1", new JArray(sys).ToString(Newtonsoft.Json.Formatting.None), "获取成功！");
            }
            catch (AggregateException ex)
            {
                // Returns the inner message, for example the error raised for a plan that does not
                // exist.
                return Fail(ex.InnerException.Message);
            }
        }
    }
}
