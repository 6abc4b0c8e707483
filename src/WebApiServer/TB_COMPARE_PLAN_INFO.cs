/*
 * Plan listings. One method returns the plans a lab takes part in, with optional provider and
 * keyword filters; the other returns the submitted plans a logged-in provider has sent out, with
 * participant and submitted counts.
 */
using Newtonsoft.Json.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 实验室参加的比对计划
    /// </summary>
    public static class TB_COMPARE_PLAN_INFO
    {
        /// <summary>
        /// 实验室参加的计划（可按提供者、关键字检索）
        /// </summary>
        public static string GetLabReportInfo(string keyword, string uno, string planProvider)
        {
            // An empty provider or keyword turns that filter off. @p3 wraps the keyword in % so it
            // matches anywhere in the plan number or plan name.
            return Ok(Query(@"select t1.*,t2.STATUS as LAB_STATUS,t3.LAB_NAME as PROVIDER_NAME from TB_COMPARE_PLAN_INFO t1,TB_COMPARE_PLAN_VS_LAB t2,qccenter.dbo.tb_lab_info t3
where t1.PLAN_NO=t2.PLAN_NO and t3.LAB_NO=t1.PLAN_PROVIDE and t1.DEL_SIGN='N' and t2.LAB_NO=@p0 and (@p1='' or t1.PLAN_PROVIDE=@p1)
and (@p2='' or t1.PLAN_NO like @p3 or t1.PLAN_NAME like @p3) order by t1.CREATE_DATE desc", uno, planProvider ?? "", keyword ?? "", "%" + keyword + "%"));
        }

        /// <summary>
        /// 已发送的检测计划：提供者已提交的计划，含参加与已审批结果的实验室数
        /// </summary>
        public static string LoadLabsubmitPlan(JObject obj)
        {
            // The lab returned by the login check becomes the provider filter, so callers see only
            // the plans they provide.
            string lab = Login(obj);
            if (lab == null) return Fail("验证失败");
            // LAB_NUM counts every linked lab, while SUBMIT_NUM counts only the links with STATUS
            // '1'.
            return Ok(Query(@"select t1.PLAN_NO,t1.PLAN_NAME,t1.START_DATE,t1.END_DATE,t1.CREATE_DATE,
(select count(*) from TB_COMPARE_PLAN_VS_LAB t2 where t2.PLAN_NO=t1.PLAN_NO) as LAB_NUM,
(select count(*) from TB_COMPARE_PLAN_VS_LAB t2 where t2.PLAN_NO=t1.PLAN_NO and t2.STATUS='1') as SUBMIT_NUM
from TB_COMPARE_PLAN_INFO t1 where t1.DEL_SIGN='N' and t1.STATUS='1' and t1.PLAN_PROVIDE=@p0 order by t1.CREATE_DATE desc", lab));
        }
    }
}
