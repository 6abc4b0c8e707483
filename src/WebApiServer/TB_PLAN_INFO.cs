/*
 * Manages comparison plans: creating or editing a plan with its items and sample numbers, marking
 * it deleted, sending it, assigning labs, and saving and approving lab results. PlanExists, which
 * ignores plans marked deleted, guards most operations, and HasYangBenHao checks a sample number
 * against the plan's list. Results that SaveLabResult stores with status 0 can be replaced until
 * submitLABResult sets them to 1; after that, SaveLabResult refuses the item. Each method returns
 * reply text from Ok, OkTables or Fail.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 比对计划：计划、项目、样本号、参加实验室、实验室结果
    /// </summary>
    public static class TB_PLAN_INFO
    {
        private static bool PlanExists(string plan)
        {
            // Only plans with DEL_SIGN 'N' count as existing.
            return Query("select PLAN_NO from TB_COMPARE_PLAN_INFO where PLAN_NO=@p0 and DEL_SIGN='N'", plan ?? "").Rows.Count > 0;
        }

        private static bool HasYangBenHao(string plan, string yangbenhao)
        {
            // Null arguments become empty strings before the exact match.
            return Query("select YANGBENHAO from TB_COMPARE_PLAN_YBH where PLAN_NO=@p0 and YANGBENHAO=@p1", plan ?? "", yangbenhao ?? "").Rows.Count > 0;
        }

        /// <summary>
        /// 计划及其项目、样本号
        /// </summary>
        public static string LoadPlanAndItemInfo(string plan, string flag)
        {
            if (!PlanExists(plan)) return Fail("计划不存在！");
            // Returns three tables in one reply: the plan row, its items joined to item names, and
            // its sorted sample numbers.
            return OkTables("plan", Query("select * from TB_COMPARE_PLAN_INFO where PLAN_NO=@p0", plan),
                "item", Query("select t1.ITEM_ID,t2.ITEM_ECODE,t2.ITEM_CNAME,t2.ITEM_UNIT from TB_COMPARE_PLAN_ITEM t1,qccenter.dbo.TB_ITEM_CENTER t2 where t1.ITEM_ID=t2.ITEM_ID and t1.PLAN_NO=@p0 order by t1.ITEM_ID", plan),
                "yangbenhao", Query("select YANGBENHAO from TB_COMPARE_PLAN_YBH where PLAN_NO=@p0 order by YANGBENHAO", plan));
        }

        /// <summary>
        /// 提供者各计划中重复检测的项目及次数
        /// </summary>
        public static string LoadRepeatTestNum(string provider)
        {
            // Counts plan-item rows per item across the provider's undeleted plans, matched
            // through SUPPER_PROVIDER, and keeps items counted more than once.
            return Ok(Query(@"select t1.ITEM_ID,t3.ITEM_CNAME,count(*) as REPEAT_NUM from TB_COMPARE_PLAN_ITEM t1,TB_COMPARE_PLAN_INFO t2,qccenter.dbo.TB_ITEM_CENTER t3
where t1.PLAN_NO=t2.PLAN_NO and t1.ITEM_ID=t3.ITEM_ID and t2.DEL_SIGN='N' and t2.SUPPER_PROVIDER=@p0 group by t1.ITEM_ID,t3.ITEM_CNAME having count(*)>1", provider ?? ""));
        }

        public static string LoadPlanInfo(string keyword, string uno, string status)
        {
            // A uno of 'admin' sees every plan. An empty keyword or status disables that filter,
            // and results are newest first by CREATE_DATE.
            return Ok(Query(@"select * from TB_COMPARE_PLAN_INFO where DEL_SIGN='N' and (PLAN_PROVIDE=@p0 or @p0='admin')
and (@p1='' or PLAN_NO like @p2 or PLAN_NAME like @p2) and (@p3='' or STATUS=@p3) order by CREATE_DATE desc",
                uno, keyword ?? "", "%" + keyword + "%", status ?? ""));
        }

        /// <summary>
        /// 删除计划（作删除标记）
        /// </summary>
        public static string RemovePlanInfo(string plan, string labnos, string flag)
        {
            if (!PlanExists(plan)) return Fail("计划不存在！");
            // Only the delete mark is set; items, labs and results remain.
            Exec("update TB_COMPARE_PLAN_INFO set DEL_SIGN='Y' where PLAN_NO=@p0", plan);
            return Ok(null, "删除成功！");
        }

        /// <summary>
        /// 提交计划：状态置为已发送
        /// </summary>
        public static string TongPlanInfo(string plan, string flag)
        {
            if (!PlanExists(plan)) return Fail("计划不存在！");
            // STATUS 1 marks the plan sent; SavePlanInfo creates plans with 0.
            Exec("update TB_COMPARE_PLAN_INFO set STATUS='1' where PLAN_NO=@p0", plan);
            return Ok(null, "提交成功！");
        }

        /// <summary>
        /// 保存计划：planinfo为计划对象，iteminfo为[{ITEM_ID}]，yangbenhao为逗号分隔的样本号；ISEdit为Y时修改planno
        /// </summary>
        public static string SavePlanInfo(string planinfo, string iteminfo, string yangbenhao, string isEdit, string planno, string isrand, string supperProvider)
        {
            JObject p = JObject.Parse(planinfo);
            // Y, 1 or true selects editing; anything else creates a plan.
            bool edit = isEdit == "Y" || isEdit == "1" || isEdit == "true";
            if (edit && !PlanExists(planno)) return Fail("计划不存在！");
            // A new plan number is P followed by the local time as 17 digits, yyyyMMddHHmmssfff.
            string plan = edit ? planno : "P" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Sample numbers are split on commas, trimmed and stripped of empty pieces.
            string[] ybs = (yangbenhao ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            // Duplicates are refused before any write; for example, "S1, S1" fails after trimming.
            if (ybs.Distinct().Count() != ybs.Length) return Fail("样本号重复！");
            // Editing changes name, dates, remark and random flag but leaves PLAN_PROVIDE,
            // SUPPER_PROVIDER and STATUS alone. It also clears the items and sample numbers, which
            // are reinserted below.
            if (edit)
                Exec(@"update TB_COMPARE_PLAN_INFO set PLAN_NAME=@p1,START_DATE=@p2,END_DATE=@p3,REMARK=@p4,IS_RAND=@p5 where PLAN_NO=@p0;
delete from TB_COMPARE_PLAN_ITEM where PLAN_NO=@p0; delete from TB_COMPARE_PLAN_YBH where PLAN_NO=@p0",
                    plan, (string)p["PLAN_NAME"], (string)p["START_DATE"], (string)p["END_DATE"], (string)p["REMARK"], isrand == "Y" ? "Y" : "N");
            else
                Exec(@"insert into TB_COMPARE_PLAN_INFO(PLAN_NO,PLAN_NAME,PLAN_PROVIDE,SUPPER_PROVIDER,START_DATE,END_DATE,IS_RAND,STATUS,DEL_SIGN,REMARK,CREATE_DATE)
values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,'0','N',@p7,getdate())",
                    plan, (string)p["PLAN_NAME"], (string)p["PLAN_PROVIDE"] ?? supperProvider, supperProvider, (string)p["START_DATE"], (string)p["END_DATE"], isrand == "Y" ? "Y" : "N", (string)p["REMARK"]);
            // Null or empty iteminfo adds no items.
            foreach (JToken item in JArray.Parse(string.IsNullOrEmpty(iteminfo) ? "[]" : iteminfo))
                Exec("insert into TB_COMPARE_PLAN_ITEM(PLAN_NO,ITEM_ID) values(@p0,@p1)", plan, (string)item["ITEM_ID"]);
            foreach (string yb in ybs)
                Exec("insert into TB_COMPARE_PLAN_YBH(PLAN_NO,YANGBENHAO) values(@p0,@p1)", plan, yb);
            // The plan number is returned so a new plan's client learns it.
            var dt = new DataTable();
            dt.Columns.Add("PLAN_NO");
            dt.Rows.Add(plan);
            return Ok(dt, "保存成功！");
        }

        /// <summary>
        /// 计划的参加实验室
        /// </summary>
        public static string LoadPlanVsLab(string uno, string plan, string planProvider)
        {
            // The inner join leaves out labs missing from tb_lab_info.
            return Ok(Query(@"select t1.PLAN_NO,t1.LAB_NO,t2.LAB_NAME,t1.START_LAB,t1.STATUS,t1.CREATE_DATE from TB_COMPARE_PLAN_VS_LAB t1,qccenter.dbo.tb_lab_info t2
where t1.LAB_NO=t2.LAB_NO and t1.PLAN_NO=@p0 order by t1.LAB_NO", plan ?? ""));
        }

        /// <summary>
        /// 设置参加实验室：labnos逗号分隔
        /// </summary>
        public static string SetPlanVsLab(string plan, string labnos, string startLab)
        {
            if (!PlanExists(plan)) return Fail("计划不存在！");
            // Each trimmed lab number is inserted with status 0 only if absent. Existing rows keep
            // their START_LAB and status, and every new row gets the same startLab.
            foreach (string lab in (labnos ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Exec(@"if not exists(select 'X' from TB_COMPARE_PLAN_VS_LAB where PLAN_NO=@p0 and LAB_NO=@p1) begin insert into TB_COMPARE_PLAN_VS_LAB(PLAN_NO,LAB_NO,START_LAB,STATUS,CREATE_DATE) values(@p0,@p1,@p2,'0',getdate()); end",
                    plan, lab.Trim(), startLab);
            return Ok(null, "设置成功！");
        }

        public static string RemovePlanVsLab(string plan, string labno)
        {
            // The deleted-row count decides between the two replies.
            return Exec("delete from TB_COMPARE_PLAN_VS_LAB where PLAN_NO=@p0 and LAB_NO=@p1", plan ?? "", labno ?? "") > 0 ? Ok(null, "移除成功！") : Fail("该实验室不在计划中！");
        }

        /// <summary>
        /// 计划的检测项目列表（供实验室填写结果）
        /// </summary>
        public static string LoadSubmitReultLab(string plan, string flag)
        {
            if (!PlanExists(plan)) return Fail("计划不存在！");
            return Ok(Query(@"select t1.PLAN_NO,t1.ITEM_ID,t2.ITEM_ECODE,t2.ITEM_CNAME,t2.ITEM_UNIT from TB_COMPARE_PLAN_ITEM t1,qccenter.dbo.TB_ITEM_CENTER t2
where t1.ITEM_ID=t2.ITEM_ID and t1.PLAN_NO=@p0 order by t1.ITEM_ID", plan));
        }

        /// <summary>
        /// 设置计划时：样本号是否已在计划中
        /// </summary>
        public static string CheckPlanYangBenHao(string plan, string yangbenhao)
        {
            // This returns failure when the number exists, the reverse of CheckLABYangBenHao.
            return HasYangBenHao(plan, yangbenhao)
                ? Fail("样本号已存在！") : Ok(null, "样本号可用！");
        }

        /// <summary>
        /// 实验室填写结果时：样本号是否为计划中的样本号
        /// </summary>
        public static string CheckLABYangBenHao(string plan, string ybno)
        {
            return HasYangBenHao(plan, ybno)
                ? Ok(null, "样本号正确！") : Fail("计划中没有该样本号！");
        }

        /// <summary>
        /// 保存实验室结果：ItemInfo为项目编号，ybdata为[{YBNO,RESULT}]
        /// </summary>
        public static string SaveLabResult(string uno, string plan, string itemInfo, string ybdata)
        {
            if (!PlanExists(plan)) return Fail("计划不存在！");
            // Refused when any result of this lab, plan and item is already approved (STATUS 1).
            if (Query("select LAB_NO from TB_COMPARE_LAB_RESULT where PLAN_NO=@p0 and LAB_NO=@p1 and ITEM_ID=@p2 and STATUS='1'", plan, uno, itemInfo ?? "").Rows.Count > 0)
                return Fail("结果已审批，不能修改！");
            JArray rows = JArray.Parse(string.IsNullOrEmpty(ybdata) ? "[]" : ybdata);
            // Every row is checked before anything changes. YBNO must be in the plan and RESULT
            // must parse as an invariant-culture number; the first failure returns with nothing
            // written.
            foreach (JToken r in rows)
                if (!HasYangBenHao(plan, (string)r["YBNO"]))
                    return Fail("计划中没有样本号" + r["YBNO"] + "！");
                else if (!double.TryParse((string)r["RESULT"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _))
                    return Fail("样本号" + r["YBNO"] + "的结果不正确！");
            // All of the item's results for this lab are replaced. An empty ybdata deletes them
            // without inserting any.
            Exec("delete from TB_COMPARE_LAB_RESULT where PLAN_NO=@p0 and LAB_NO=@p1 and ITEM_ID=@p2", plan, uno, itemInfo ?? "");
            foreach (JToken r in rows)
                Exec("insert into TB_COMPARE_LAB_RESULT(PLAN_NO,LAB_NO,ITEM_ID,lot_no,qcresult,STATUS,CREATE_DATE) values(@p0,@p1,@p2,@p3,@p4,'0',getdate())",
                    plan, uno, itemInfo, (string)r["YBNO"], (double)r["RESULT"]);
            return Ok(null, "保存成功！");
        }

        /// <summary>
        /// 审批实验室结果：该实验室该计划（ItemInfo给出时为该项目）的结果置为已审批
        /// </summary>
        public static string submitLABResult(string uno, string plan, string itemInfo, string ybdata)
        {
            // An empty itemInfo approves every item of this lab in the plan. Rows that are already
            // approved also count toward n.
            int n = Exec("update TB_COMPARE_LAB_RESULT set STATUS='1' where PLAN_NO=@p0 and LAB_NO=@p1 and (@p2='' or ITEM_ID=@p2)", plan ?? "", uno, itemInfo ?? "");
            if (n == 0) return Fail("没有可审批的结果！");
            // The lab's participation row is also marked 1 once any result matched.
            Exec("update TB_COMPARE_PLAN_VS_LAB set STATUS='1' where PLAN_NO=@p0 and LAB_NO=@p1", plan, uno);
            return Ok(null, "审批成功！");
        }
    }
}
