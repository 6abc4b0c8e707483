/*
 * Two POST endpoints serve comparison chart data. GetChartPointLabNewReport reads string fields
 * from the request body and decrypts UNO into a lab number. It checks the login for that lab,
 * looks up the plan's provider and loads the lab systems for the item, date, provider and plan.
 * When systems exist, it gets line and equation data from YDYLineAndFangCheng and builds the JSON
 * reply by string concatenation. GetFangCheng passes the body straight to
 * TB_COMPARE_QCSYSTEM.GetFangCheng.
 */
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Web.Http;

namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {
        [HttpPost]
        public async Task<System.Net.Http.HttpResponseMessage> GetChartPointLabNewReport(JObject obj)
        {
            // The object is turned into a string and back into a dynamic object so that fields can
            // be read by name; a field absent from the body yields null.
            string jsonstr = JsonConvert.SerializeObject(obj); //反序列化请求字符串， JObject转换为字符串
            dynamic json = JsonConvert.DeserializeObject(jsonstr);//反序列化请求字符串， 转换为 json对象
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;
            string ITEM_ID = json.ITEM_ID;
            string INSTR_ID = json.INSTR_ID;
            string REA_ID = json.REA_ID;
            string QC_DATE = json.QC_DATE;
            string LOT_SUB_NO = json.LOT_SUB_NO;
            string GROUP_NO = json.GROUP_NO;
            string INSTR_SN = json.INSTR_SN;
            string PLAN_NO = json.PLAN_NO;
            // The decrypted UNO is the lab number used both for the login check and for the
            // submitting-lab lookup below.
            var LAB_NO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
            {
                // Single quotes in PLAN_NO are doubled and a null plan becomes an empty string
                // before it is placed in the SQL text.
                string SUPPER_PROVIDER = CommFun.QueryValue("select SUPPER_PROVIDER from tb_compare_plan_info where plan_no='" + (PLAN_NO ?? "").Replace("'", "''") + "'");
                // This table gets columns but no rows here; it is only serialized as the data of
                // the status 0 reply.
                DataTable dt_point = new DataTable();
                dt_point.Columns.Add("LAB_NO", typeof(string));
                dt_point.Columns.Add("LAB_NAME", typeof(string));
                dt_point.Columns.Add("PLAN_NO", typeof(string));
                dt_point.Columns.Add("ITEM_ID", typeof(string));
                dt_point.Columns.Add("INSTR_ID", typeof(string));
                dt_point.Columns.Add("INSTR_SN", typeof(string));
                dt_point.Columns.Add("REA_ID", typeof(string));
                dt_point.Columns.Add("GROUP_NO", typeof(string));
                dt_point.Columns.Add("SYS_LEVEL", typeof(string));
                dt_point.Columns.Add("LAB_POSITION", typeof(string));
                dt_point.Columns.Add("LAB_POSITION_Y", typeof(string));
                dt_point.Columns.Add("LAB_POSITION_X", typeof(string));
                dt_point.Columns.Add("PLAN_NAME", typeof(string));
                dt_point.Columns.Add("INSTR_NAME", typeof(string));
                dt_point.Columns.Add("REA_NAME", typeof(string));
                dt_point.Columns.Add("GROUP_NAME", typeof(string));
                dt_point.Columns.Add("ISPLAN_PROVIDER", typeof(string));
                string msg = "";
                string fangchengdata = "";
                // Defaults to an empty JSON array so the data field stays valid if YDYLine throws.
                string linedata = "[]";
                string fangchengmsg = "";
                string sysnums = "";
                //返回labsys
                var labsys = TB_YDYCompare.GetLabSystemByITEM_IDNew(ITEM_ID, QC_DATE, SUPPER_PROVIDER, PLAN_NO);
                DataTable dt_labsysinfo = labsys.Item1;
                if (dt_labsysinfo != null && dt_labsysinfo.Rows.Count > 0)
                {
                    DataTable dtlabsys = dt_labsysinfo.DefaultView.ToTable(true, new string[] { "LAB_NO", "LAB_NAME", "ITEM_ID", "INSTR_ID", "REA_ID", "GROUP_NO", "GROUP_NAME", "INSTR_SN", "LAB_POSITION", "LAB_POSITION_X", "LAB_POSITION_Y", "INSTR_CNAME", "REA_CNAME", "ISPLAN_PROVIDER" });

                    YDYLineAndFangCheng lineandfangcheng = new YDYLineAndFangCheng();
                    string path = "";
                    try
                    {
                        // The whole request object is passed on, not the fields parsed above.
                        var vallinefangcheng = await lineandfangcheng.YDYLine(obj);
                        linedata = vallinefangcheng.Item2;
                        path = vallinefangcheng.Item1;
                        fangchengmsg = vallinefangcheng.Item3;
                        sysnums = vallinefangcheng.Item4;
                    }
                    catch (Exception ee)
                    {
                        // A failure here does not end the request: its message goes into msg and
                        // the reply still has status 1.
                        msg = ee.Message.ToString();
                    }
                    DataTable dt_lab = TB_YDYCompare.Get_YDY_CompareLABInfoNew(LAB_NO, ITEM_ID, SUPPER_PROVIDER);
                    // msg is quoted and escaped by JsonConvert.ToString, fangchengmsg is placed
                    // inside array brackets, and sysnums and path go between quotes as they are.
                    return QComm.ToJsonData("{\"status\":\"1\",\"data\":" + linedata + ",\"submitlab\":" + CommFun.DataTableToJson(dt_lab) + ",\"msg\":" + JsonConvert.ToString(msg) + ",\"fangchengmsg\":[" + fangchengmsg + "],\"sysnums\":\"" + sysnums + "\",\"path\":\"" + path + "\"}");
                }
                // Reached only when no lab system rows were found for the date, so the message
                // names QC_DATE.
                return QComm.ToJsonData("{\"status\":\"0\",\"data\":" + CommFun.DataTableToJson(dt_point) + ",\"submitlab\":" + CommFun.DataTableToJson(new DataTable()) + ",\"msg\":\"" + QC_DATE + "当天没有符合条件的连线！\"}");
            }
            else
                return QComm.ToJsonDataErr(0, null, "验证失败");
        }

        [HttpPost]
        public async Task<System.Net.Http.HttpResponseMessage> GetFangCheng(JObject obj)
        {
            // The raw request object is forwarded, and the returned value is wrapped as the JSON
            // reply.
            return QComm.ToJsonData(TB_COMPARE_QCSYSTEM.GetFangCheng(obj));
        }
    }
}
