/*
 * Serves a POST request for comparison line-chart data for one lab. It reads the request fields
 * from the JSON body, decrypts the lab number and checks the user token against it. When the check
 * passes, it loads the plan row, runs the line and equation computation on the whole request
 * object, fetches the lab's submission info, and builds a JSON reply by hand with status 1. When
 * the check fails, it replies with status 0, an empty point table and a message that names the
 * requested date.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalvoZa.DBUtility;
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {
        //获取连线图数据new
        [HttpPost]
        public async System.Threading.Tasks.Task<HttpResponseMessage> GetChartPointLabNew(JObject obj)
        {
            // Round-tripping the JObject through a string gives a dynamic object, so fields can be
            // read by name; a field absent from the body reads as null.
            string jsonstr = JsonConvert.SerializeObject(obj);
            var json = JsonConvert.DeserializeObject<dynamic>(jsonstr);
            string User_Token =
                json.User_Token;//用户Token
            string UNO =
                json.UNO;//实验室编号
            string PROVIDER =
                json.PROVIDER;//单机编号
            string ITEM_ID =
               json.ITEM_ID;//项目编号；
            string INSTR_ID =
              json.INSTR_ID;//仪器型号
            string REA_ID =
            json.REA_ID;//试剂编号

            string QC_DATE =
                json.QC_DATE;//日期
            string LOT_SUB_NO =
                json.LOT_SUB_NO;//定型试剂号
            string GROUP_NO =
                json.GROUP_NO;//质控物可互换编号
            string INSTR_SN = json.INSTR_SN;//仪器编号
            string PLAN_NO = json.PLAN_NO;//方案编号


            // UNO arrives encrypted; the decrypted value is the lab number used for both the
            // session check and the lab-info query.
            string LAB_NO = CommFun.GetDecryptString(UNO);

            // Only the schema is defined and no rows are added, so this table serves just as the
            // empty data array in the failure reply.
            DataTable dt_point = new DataTable();
            dt_point.Columns.Add("LAB_NO", typeof(String));
            dt_point.Columns.Add("LAB_NAME", typeof(String));
            dt_point.Columns.Add("PLAN_NO", typeof(String));
            dt_point.Columns.Add("ITEM_ID", typeof(String));
            dt_point.Columns.Add("INSTR_ID", typeof(String));
            dt_point.Columns.Add("INSTR_SN", typeof(String));
            dt_point.Columns.Add("REA_ID", typeof(String));
            dt_point.Columns.Add("GROUP_NO", typeof(String));
            dt_point.Columns.Add("SYS_LEVEL", typeof(String));
            dt_point.Columns.Add("LAB_POSITION", typeof(String));
            dt_point.Columns.Add("LAB_POSITION_Y", typeof(String));
            dt_point.Columns.Add("LAB_POSITION_X", typeof(String));
            dt_point.Columns.Add("PLAN_NAME", typeof(String));
            dt_point.Columns.Add("INSTR_NAME", typeof(String));
            dt_point.Columns.Add("REA_NAME", typeof(String));
            dt_point.Columns.Add("GROUP_NAME", typeof(String));
            dt_point.Columns.Add("ISPLAN_PROVIDER", typeof(String));
            // All database work sits inside this branch; the failure branch never queries.
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
            {
                SQLDatabase db = new SQLDatabase();
                // Single quotes in PLAN_NO are doubled so the value stays inside the SQL string
                // literal; a null plan number becomes an empty string.
                DataTable dtplan = db.QueryDataTable("select * from tb_compare_plan_info where plan_no='" + (PLAN_NO ?? "").Replace("'", "''") + "';");
                string supper_provider = dtplan.Rows[0]["supper_provider"].ToString();
                string msg = "";
                // These defaults reach the reply if the computation throws; linedata and
                // fangchengmsg must stay valid JSON arrays because they are inserted into the
                // reply unquoted.
                string linedata = "[]";
                string fangchengmsg = "[]";
                string sysnums = "";
                YDYLineAndFangCheng lineandfangcheng = new YDYLineAndFangCheng();
                string path = "";
                List<string> listiqc = new List<string>();
                List<string> listline = new List<string>();
                try
                {
                    // The full request object is passed on; Item1 goes to path, Item2 to linedata,
                    // Item3 to fangchengmsg and Item4 to sysnums, while Item5 and Item6 are not
                    // read.
                    Tuple<string, string, string, string, List<string>, List<string>> result = await lineandfangcheng.YDYLine(obj);
                    linedata = result.Item2;
                    path = result.Item1;
                    fangchengmsg = result.Item3;
                    sysnums = result.Item4;

                }
                catch (Exception ee)
                {
                    // A thrown computation still yields status 1, with the exception text in msg
                    // and the defaults elsewhere.
                    msg = ee.Message.ToString();
                }


                DataTable dt_lab = TB_YDYCompare.Get_YDY_CompareLABInfoNew(LAB_NO, ITEM_ID, PROVIDER);


                // String values pass through JsonConvert.ToString, which quotes and escapes them;
                // the two lists are joined with "|", so an empty list gives "".
                return QComm.ToJsonData("{\"status\":\"1\",\"data\":" + linedata + ",\"submitlab\":" + CommFun.DataTableToJson(dt_lab) + ",\"msg\":" + JsonConvert.ToString(msg) + ",\"fangchengmsg\":" + fangchengmsg + ",\"sysnums\":" + JsonConvert.ToString(sysnums) + ",\"path\":" + JsonConvert.ToString(path) + ",\"iqcerrmsg\":" + JsonConvert.ToString(string.Join("|", listiqc.ToArray())) + ",\"lineerrmsg\":" + JsonConvert.ToString(string.Join("|", listline.ToArray())) + "}");
            }
            else
            {
                // The failure reply carries only status, data, submitlab and msg, without the path
                // or error fields.
                return QComm.ToJsonData("{\"status\":\"0\",\"data\":" + CommFun.DataTableToJson(dt_point) + ",\"submitlab\":" + CommFun.DataTableToJson(new DataTable()) + ",\"msg\":" + JsonConvert.ToString(QC_DATE + "当天没有符合条件的连线！") + "}");
            }

        }

    }
}
