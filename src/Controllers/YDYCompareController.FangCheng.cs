/*
 * Two authenticated POST endpoints serve a provider's comparison data. One runs a per-item
 * calculation for one QC date, and the other returns stored results for a date range. Both read
 * request fields by name, decrypt UNO into the lab number, and check the session with
 * UserSession.ISLogin before querying. Provider and date strings are placed into SQL text through
 * SqlText.
 */
using GalvoZa.DBUtility;
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {

        [HttpPost]
        public async Task<HttpResponseMessage> calcFangCheng(JObject obj)
        {
            // The JObject is serialized and parsed back as a dynamic object so that fields can be
            // read by property name.
            string jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;
            string qc_date = json.QCDATE;

            string LAB_NO = CommFun.GetDecryptString(UNO);
            //用户验证
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
            {
                // Group by returns each ITEM_ID once, limited to QC-system rows whose plan has
                // SUPPER_PROVIDER equal to PROVIDER and that join to lab and item records.
                string sql = " select t1.ITEM_ID "
+
" from TB_COMPARE_QCSYSTEM t1,[QCCENTER].[dbo].tb_lab_info t2, [QCCENTER].[dbo].TB_ITEM_CENTER tm,TB_COMPARE_PLAN_INFO tp " +
" where t1.LAB_NO=t2.LAB_NO  and t1.ITEM_ID=tm.ITEM_ID and tp.PLAN_NO=t1.PLAN_NO and tp.SUPPER_PROVIDER='"+SqlText(PROVIDER)+"'" +
" group by t1.ITEM_ID order by t1.ITEM_ID";
                SQLDatabase db =new SQLDatabase();
                DataTable dt=db.QueryDataTable(sql);

                // Start and end come from the same qc_date, so the loop runs at most once, and
                // Convert.ToDateTime throws if qc_date cannot be parsed.
                DateTime startTime = Convert.ToDateTime(qc_date);
                DateTime endTime = Convert.ToDateTime(qc_date);
                
                for (var day = startTime; day <= endTime; day = day.AddDays(1))
                {
                    // A date after the current time stops the loop. Today parsed as midnight still
                    // runs.
                    if (day > DateTime.Now)
                        break;

                    // The date is rewritten as yyyy-MM-dd before each item calculation receives
                    // it.
                    qc_date = day.ToString("yyyy-MM-dd");
 
                       

                    foreach (DataRow row in dt.AsEnumerable())
                    {
                        // Each item is awaited in turn, so an exception skips the remaining items.
                        await TB_YDYCompare.calcFangCheng(LAB_NO,PROVIDER, User_Token,  UNO, qc_date, row["ITEM_ID"].ToString());
                    }
                }

                // The success reply carries an empty data array, whatever the number of items
                // calculated.
                return QComm.ToJsonData("{\"status\":\"1\",\"data\":[],\"msg\":\"获取成功！\"}");
            }
            return QComm.ToJsonDataErr(0, null, "验证失败");
        }

        [HttpPost]
        public async Task<HttpResponseMessage> showAllLabSystemFangCheng(JObject obj)
        {
            string jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;
            string startdate = json.startdate;
            string enddate = json.enddate;
            string groupno = json.groupno;
            string itemid= json.itemid;
            string instrid = json.instrid;
            string reaid = json.reaid;
            string instrsn = json.instrsn;
       
            string LAB_NO = CommFun.GetDecryptString(UNO);
            //用户验证
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
            {
                DataTable dt_fc =new DataTable();

                SQLDatabase db = new SQLDatabase();

                 
                // Inner joins drop any stored row with no matching lab, item, instrument or
                // reagent record. The results are ordered newest date first, then by lab.
                dt_fc = db.QueryDataTable("select tb.LAB_NAME, tm.ITEM_ECODE,tm.ITEM_CNAME,tr.INSTR_CNAME," +
                   " te.REA_CNAME,t1.* from biduidb.dbo.TB_LAB_QC_DATE_FANGCHENG t1," +
                       "qccenter.dbo.tb_lab_info tb,qccenter.dbo.tb_item_center tm,qccenter.dbo.tb_instrument_center tr,qccenter.dbo.tb_rea_center te " +
                   "where te.rea_id=t1.rea_id and tr.instr_id=t1.instr_id and tm.item_id=t1.item_id  and t1.lab_no=tb.lab_no"+
                   " and qc_date>='"+SqlText(startdate)+"' and qc_date<='"+SqlText(enddate)+"' and SupperProvider='"+ SqlText(PROVIDER) + "' order by qc_date desc,lab_no" );




                return QComm.ToJsonData("{\"status\":\"1\",\"data\":" + CommFun.DataTableToJson(dt_fc) + ",\"msg\":\"获取成功！\"}");
  
            }
            return QComm.ToJsonDataErr(0, null, "验证失败");
        }

        /// <summary>
        /// Null becomes empty and each single quote is doubled, so O'Neil becomes O''Neil and stays
        /// inside the quoted literal.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

    }
}
