/*
 * Web API POST endpoints for plan reports, quality-control indicators and plan providers. Most
 * endpoints hand the request JSON to TB_COMPARE_QCSYSTEM, TB_YDYCompare or PlanReport and wrap the
 * result with QComm.ToJsonData. GetPlanProvider and GetAllLabSystemFangCheng first decrypt UNO
 * into a lab number. They then check the session through UserSession.ISLogin with the token, that
 * lab number and the fixed arguments "13" and "0". If the check fails, they return the "验证失败"
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalvoZa.WebApiServer;
using GalvoZa.WebApiCom;
using GalvoZa.DBUtility;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace GalvoZa.Controllers
{
    /// <summary>
    /// 能力验证前置条件
    /// </summary>
    public partial class YDYCompareController : ApiController
    {
        /// <summary>
        /// 获取质控指标
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetLabQcSystem(JObject obj)
        {
            DataSet resultds = TB_COMPARE_QCSYSTEM.GetLabQcSystem(obj);
            return QComm.ToJsonData(resultds);
        }


        [HttpPost]
        public HttpResponseMessage getLAbCompareInfo(JObject obj)
        {
            return QComm.ToJsonData(TB_YDYCompare.getLAbCompareInfo(obj));
        }
        /// <summary>
        /// 获取质控考核报告RESULTCOMPARELIST
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<HttpResponseMessage> getLabPlanReportData(JObject obj)
        {
            // A new PlanReport is created for each request, so no report state is shared between
            // calls.
            PlanReport PR = new PlanReport();
            return QComm.ToJsonData(await PR.GetPlanReport(obj));
        }
        /// <summary>
        /// 评估用
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<HttpResponseMessage> getLabPlanReportDataPinggu(JObject obj)
        {
            // Same path as getLabPlanReportData, except the report is built by GetPlanReport_2.
            PlanReport PR = new PlanReport();
            return QComm.ToJsonData(await PR.GetPlanReport_2(obj));
        }
        [HttpPost]
        public HttpResponseMessage SavePic(JObject obj)
        {
            return QComm.ToJsonData(PlanReport.SavePic(obj));
        }
        [HttpPost]
        public async Task<HttpResponseMessage> CreatePlanReportData(JObject obj)
        {
            // Round-tripping the JObject into a dynamic lets fields be read by name; a missing
            // field reads as null.
            var jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            List<ReportModel> reportModels = new List<ReportModel>();
            string data = json.data;
            // If "data" is absent, it becomes an empty string, which deserializes to null, so an
            // empty ReportModel list is passed instead.
            return await PlanReport.CreatePlanReportData(JsonConvert.DeserializeObject<List<ReportModel>>(data ?? "") ?? reportModels);
        }

        /// <summary>
        /// 获取计划提供者
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetPlanProvider(JObject obj)
        {
            var jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string LAB_NO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
            {
                // One batch returns two result sets: table 0 holds the providers whose provider
                // number equals the caller's lab, and table 1 holds the providers of plans the
                // caller's lab takes part in, each grouped to one row per lab name and number.
                string sql = $@"select  t3.LAB_NAME,t3.LAB_NO from TB_COMPARE_PLAN_INFO t1,dbo.TB_USER t2,qccenter.dbo.tb_lab_info t3,TB_COMPARE_PLAN_VS_LAB t4
where t1.del_sign='N' and t1.PLAN_PROVIDE=t2.LOGINNAME and t3.LAB_NO=t1.PLAN_PROVIDE  and t4.plan_no=t1.plan_no and t1.PLAN_PROVIDE=@lab_no
group by t3.LAB_NAME,t3.LAB_NO  select t3.LAB_NAME,t3.LAB_NO from TB_COMPARE_PLAN_INFO t1,dbo.TB_USER t2,qccenter.dbo.tb_lab_info t3,TB_COMPARE_PLAN_VS_LAB t4
where t1.del_sign='N' and t1.PLAN_PROVIDE=t2.LOGINNAME and t3.LAB_NO=t1.PLAN_PROVIDE  and t4.plan_no=t1.plan_no and t4.lab_no=@lab_no
group by t3.LAB_NAME,t3.LAB_NO";
                SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@lab_no", SqlDbType.VarChar, 50) };
                sqlParameters[0].Value = LAB_NO;
                SQLDatabase sQLDatabase = new SQLDatabase();
                DataSet data = sQLDatabase.QueryDataSet(sql, sqlParameters);
                if (data != null)
                {
                    DataTable dt1 = data.Tables[0];
                    DataTable dt2 = data.Tables[1];
                    // When table 0 has a row, only the first table 1 row whose lab_no equals table
                    // 0's first LAB_NO is removed, so that provider is not listed twice. For
                    // example, table 0 holds A and table 1 holds A and B, so the result is A then
                    // B.
                    if (dt1.AsEnumerable().Any())
                    {
                        DataRow[] rows = dt2.Select("lab_no='" + dt1.Rows[0]["LAB_NO"] + "'");
                        if (rows.Length > 0)
                        {
                            var index = dt2.Rows.IndexOf(rows[0]);
                            dt2.Rows.RemoveAt(index);
                        }
                    }
                    // Table 1's remaining rows are appended after table 0's rows in dt1, and dt1
                    // is the only table serialized into the response.
                    dt1.Merge(dt2);
                    return QComm.ToJsonData(CommFun.ResponseJson("1", CommFun.DataTableToJson(dt1), ""));
                }
                else
                    return QComm.ToJsonDataErr(0, null, "无数据");
            }
            else
                return QComm.ToJsonDataErr(0, null, "验证失败");
        }


        [HttpPost]
        public async Task<HttpResponseMessage> getallfangcheng(JObject obj)
        {
            // Alias route that runs exactly the same token check and query as
            // GetAllLabSystemFangCheng.
            return await GetAllLabSystemFangCheng(obj);
        }

        [HttpPost]
        public async Task<HttpResponseMessage> GetAllLabSystemFangCheng(JObject obj)
        {
            var jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;
            string startdate = json.startdate;
            string enddate = json.enddate;
            string groupno = json.groupno;
            string itemid = json.itemid;
            string instrid = json.instrid;
            string reaid = json.reaid;
            string instrsn = json.instrsn;
            // The decrypted lab number is used for the session check; the raw UNO and token are
            // also passed on to getallfangcheng together with the filter fields.
            string LAB_NO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
                return QComm.ToJsonData(await TB_YDYCompare.getallfangcheng(LAB_NO, PROVIDER, User_Token, UNO, startdate, enddate, groupno, itemid, instrid, instrsn, reaid));
            return QComm.ToJsonDataErr(0, null, "验证失败");
        }
    }
}
