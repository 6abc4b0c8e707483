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
            return Ok(Query(@"select t1.*,t2.INSTR_CNAME,t3.REA_CNAME from TB_COMPARE_QCSYSTEM t1,qccenter.dbo.tb_instrument_center t2,qccenter.dbo.tb_rea_center t3
where t1.INSTR_ID=t2.INSTR_ID and t1.REA_ID=t3.REA_ID and t1.LAB_NO=@p0 and t1.PLAN_NO=@p1 and (@p2='' or t1.ITEM_ID=@p2)", uno, plan ?? "", item ?? ""));
        }

        /// <summary>
        /// 实验室结果及与提供者（参考实验室）同一样本结果的偏倚(%)
        /// </summary>
        public static string Get_YDY_LABCompareResult(string uno, string plan, string provider)
        {
            return Ok(Query(@"select t1.PLAN_NO,t1.ITEM_ID,tm.ITEM_CNAME,t1.lot_no,t1.qcresult,t1.STATUS,t2.qcresult as REF_RESULT,
(t1.qcresult-t2.qcresult)*100.0/t2.qcresult as BIAS from TB_COMPARE_LAB_RESULT t1
join qccenter.dbo.TB_ITEM_CENTER tm on tm.ITEM_ID=t1.ITEM_ID
left join TB_COMPARE_LAB_RESULT t2 on t2.PLAN_NO=t1.PLAN_NO and t2.ITEM_ID=t1.ITEM_ID and t2.lot_no=t1.lot_no and t2.LAB_NO=@p2
where t1.PLAN_NO=@p0 and t1.LAB_NO=@p1 order by t1.ITEM_ID,t1.lot_no", plan ?? "", uno, provider ?? ""));
        }
    }
}
