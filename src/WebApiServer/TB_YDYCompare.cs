/*
 * Queries for comparison plans. They cover a lab's test systems and results, the bias of each
 * result against the provider's result for the same sample, and the patient-sample lookups grouped
 * under ReportController: plans, items, labs, sample results, systems and QC sub-lots. Some
 * methods wrap the table in the Ok envelope; the others return the DataTable itself.
 */
using System.Data;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 比对：实验室检测系统、结果与质控
    /// </summary>
    public static partial class TB_YDYCompare
    {
        /// <summary>
        /// 实验室在计划中某项目的检测系统
        /// </summary>
        public static string LoadLabItemQcSystem(string uno, string plan, string item)
        {
            // An empty item returns the systems for all items. The inner joins drop systems that
            // have no instrument or reagent name row.
            return Ok(Query(@"select t1.*,t2.INSTR_CNAME,t3.REA_CNAME from TB_COMPARE_QCSYSTEM t1,qccenter.dbo.tb_instrument_center t2,qccenter.dbo.tb_rea_center t3
where t1.INSTR_ID=t2.INSTR_ID and t1.REA_ID=t3.REA_ID and t1.LAB_NO=@p0 and t1.PLAN_NO=@p1 and (@p2='' or t1.ITEM_ID=@p2)", uno, plan ?? "", item ?? ""));
        }

        /// <summary>
        /// 实验室结果及与提供者（参考实验室）同一样本结果的偏倚(%)
        /// </summary>
        public static string Get_YDY_LABCompareResult(string uno, string plan, string provider)
        {
            // The provider's row for the same plan, item and lot is left-joined, so REF_RESULT and
            // BIAS are null when the provider has no such row. Example: 10.5 against a reference
            // of 10 gives a BIAS of 5.0.
            return Ok(Query(@"select t1.PLAN_NO,t1.ITEM_ID,tm.ITEM_CNAME,t1.lot_no,t1.qcresult,t1.STATUS,t2.qcresult as REF_RESULT,
(t1.qcresult-t2.qcresult)*100.0/t2.qcresult as BIAS from TB_COMPARE_LAB_RESULT t1
join qccenter.dbo.TB_ITEM_CENTER tm on tm.ITEM_ID=t1.ITEM_ID
left join TB_COMPARE_LAB_RESULT t2 on t2.PLAN_NO=t1.PLAN_NO and t2.ITEM_ID=t1.ITEM_ID and t2.lot_no=t1.lot_no and t2.LAB_NO=@p2
where t1.PLAN_NO=@p0 and t1.LAB_NO=@p1 order by t1.ITEM_ID,t1.lot_no", plan ?? "", uno, provider ?? ""));
        }

        #region 病人样本比对（ReportController）

        /// <summary>
        /// 实验室参加的计划
        /// </summary>
        public static DataTable LoadPlanByLab(string uno)
        {
            // Newest plans come first, and plans with DEL_SIGN other than 'N' are excluded.
            return Query(@"select t1.PLAN_NO,t1.PLAN_NAME,t1.SUPPER_PROVIDER from TB_COMPARE_PLAN_INFO t1,TB_COMPARE_PLAN_VS_LAB t2
where t1.PLAN_NO=t2.PLAN_NO and t1.DEL_SIGN='N' and t2.LAB_NO=@p0 order by t1.CREATE_DATE desc", uno);
        }

        public static DataTable LoadItemByPlan(string plan)
        {
            return Query("select t1.ITEM_ID,t2.ITEM_CNAME,t2.ITEM_UNIT from TB_COMPARE_PLAN_ITEM t1,qccenter.dbo.TB_ITEM_CENTER t2 where t1.ITEM_ID=t2.ITEM_ID and t1.PLAN_NO=@p0 order by t1.ITEM_ID", plan);
        }

        /// <summary>
        /// 计划中有该项目结果的实验室
        /// </summary>
        public static DataTable LoadLabByPlan(string plan, string item)
        {
            // distinct collapses the many result rows of each lab into one.
            return Query(@"select distinct t1.LAB_NO,t2.LAB_NAME from TB_COMPARE_LAB_RESULT t1,qccenter.dbo.tb_lab_info t2
where t1.LAB_NO=t2.LAB_NO and t1.PLAN_NO=@p0 and t1.ITEM_ID=@p1 order by t1.LAB_NO", plan, item);
        }

        /// <summary>
        /// 实验室的病人样本结果（lot_no为样本号）
        /// </summary>
        public static DataTable LoadCompareData(string plan, string lab, string item)
        {
            // Ordered by sample number, so lists from different labs line up when they hold the
            // same samples.
            return Query("select lot_no,qcresult from TB_COMPARE_LAB_RESULT where PLAN_NO=@p0 and LAB_NO=@p1 and ITEM_ID=@p2 order by lot_no", plan, lab, item);
        }

        public static DataTable LoadSystem(string plan, string lab, string item)
        {
            return Query("select * from TB_COMPARE_QCSYSTEM where PLAN_NO=@p0 and LAB_NO=@p1 and ITEM_ID=@p2", plan, lab, item);
        }

        /// <summary>
        /// 实验室该项目检测系统的室内质控批号（子批号）
        /// </summary>
        public static DataTable LoadLotSubNo(string plan, string lab, string item)
        {
            // QC results are linked to the lab's plan systems by lab, item, instrument and
            // reagent, ignoring group and serial number, so the sub-lots of all matching systems
            // are merged.
            return Query(@"select distinct t1.LOT_SUB_NO from qccenter.dbo.TB_IQC_RESULT t1,TB_COMPARE_QCSYSTEM t2 where t1.LAB_NO=t2.LAB_NO and t1.ITEM_ID=t2.ITEM_ID
and t1.INSTR_ID=t2.INSTR_ID and t1.REA_ID=t2.REA_ID and t2.PLAN_NO=@p0 and t2.LAB_NO=@p1 and t2.ITEM_ID=@p2 order by t1.LOT_SUB_NO", plan, lab, item);
        }

        #endregion
    }
}
