/*
 * Two POST actions for checking linearity over a date range. Each first reads the fields it needs
 * from the request, turns UNO into a lab number and checks the session. The first action reads the
 * compare configurations once, then for every day up to today asks YDYLineAndFangCheng for a line
 * equation per configuration, splits each equation into slope and intercept or gathers its error
 * lines, and writes the rows into TB_LAB_QC_DATE_FANGCHENG with one SQL batch per day. The second
 * action lists the provider's distinct items and awaits TB_YDYCompare.checkQCData for each one in
 * turn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

using GalvoZa.DBUtility;

using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;


namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {
        #region   验证双扰动线性

        /// <summary>
        ///  按日期计算各项目的线性方程并保存
        /// </summary>
        [HttpPost]
        public async Task<HttpResponseMessage> GetAllLabSystemFangChengAllItem(JObject obj)
        {
            // The JObject is serialized and read back as a dynamic so that fields can be read by
            // name. A field that is missing comes back as null.
            string jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;
            string startdate = json.startdate;
            string enddate = json.enddate;
            // The decrypted UNO supplies the lab number for the session check. The query and the
            // rows below do not use it.
            string LAB_NO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0") == true)
            {
                // These configuration rows are read once and reused for every day in the loop.
                // Each row yields one YDYLine call per day.
                string sql = " select  t1.LAB_NO,t1.ITEM_ID,t2.LAB_NAME,t1.PLAN_NO,t1.ITEM_ID,t1.INSTR_ID,t1.REA_ID,t1.INSTR_SN,t1.GROUP_NO \r\n" +
                  "   from TB_COMPARE_QCSYSTEM t1,qccenter.dbo.tb_lab_info t2, qccenter.dbo.TB_ITEM_CENTER tm,TB_COMPARE_PLAN_INFO tp  \r\n" +
                  "  where t1.LAB_NO='102477'  and t1.LAB_NO=t2.LAB_NO  and t1.ITEM_ID=tm.ITEM_ID and tp.PLAN_NO=t1.PLAN_NO and tp.SUPPER_PROVIDER='102477' \r\n" +
                  "\r\n  and tp.create_date>='2024-01-01' and tp.create_date<='2024-12-31' and t1.instr_id in('I0061','I0078','I0085')   \r\n" +
                  "\r\n    ";
                SQLDatabase db = new SQLDatabase();
                DataTable dt = db.QueryDataTable(sql);
                var strsql = new StringBuilder();
                // Convert.ToDateTime throws FormatException on text it cannot parse, and that
                // exception is not caught here.
                DateTime startTime = Convert.ToDateTime(startdate);
                DateTime endTime = Convert.ToDateTime(enddate);
                // Both ends of the range are included, so 2024-03-01 to 2024-03-03 gives three
                // days. If enddate is before startdate, the loop body never runs.
                for (DateTime time = startTime; time <= endTime; time = time.AddDays(1))
                {
                    // Days later than the current moment are skipped, so a range that runs into
                    // the future stops at today.
                    if (time > DateTime.Now)
                    {
                        break;
                    }
                    string QC_DATE = time.ToString("yyyy-MM-dd");
                    // The day's delete goes ahead of its inserts in the same batch, so stored rows
                    // for that date are replaced. The builder is never cleared, so each day's
                    // batch also holds the statements built for earlier days.
                    strsql.Append("delete from TB_LAB_QC_DATE_FANGCHENG where qc_date='" + QC_DATE + "' and SupperProvider='102477' ");
                    
                    foreach (DataRow item in dt.AsEnumerable())
                    {
                        YDYLineAndFangCheng lineandfangcheng = new YDYLineAndFangCheng();
                        JObject curdata = new JObject
                        {
                            { "User_Token", User_Token ?? "" },
                            { "UNO", UNO ?? "" },
                            { "PLAN_NO", item["plan_no"].ToString() },
                            { "ITEM_ID", item["item_id"].ToString() },
                            { "INSTR_ID", item["instr_id"].ToString() },
                            { "REA_ID", item["rea_id"].ToString() },
                            { "QC_DATE", QC_DATE },
                            { "LOT_SUB_NO", "45802|45803" },
                            { "GROUP_NO", item["GROUP_NO"].ToString() },
                            { "INSTR_SN", "" },
                            { "PROVIDER", "102477" }
                        };
                        // Only Item2 and Item3 of the tuple are read. When Item3 is the empty
                        // array "[]", rows come from Item2 and use the ISLINE_DATE_OK and errline
                        // fields. Otherwise rows come from Item3 and use the isok and erriqc
                        // fields.
                        Tuple<string, string, string, string, List<string>, List<string>> result = await lineandfangcheng.YDYLine(curdata);
                        string fangchengmsg = result.Item3;
                        if (fangchengmsg == "[]")
                        {
                            JArray jArray = JArray.Parse(result.Item2);
                            foreach (var item1 in jArray)
                            {
                                try
                                {
                                    // Every field is read with the indexer and ToString, so a
                                    // missing key throws. The empty catch then drops only that
                                    // row, and the next one is still processed.
                                    JObject obj1 = JObject.Parse(item1.ToString());
                                    string labno = obj1["LAB_NO"].ToString();
                                    string fangcheng = obj1["fangcheng"].ToString();
                                    string isok = obj1["ISLINE_DATE_OK"].ToString();
                                    string errmsg = obj1["LINE_DATE_MSG"].ToString();
                                    string item_id = obj1["ITEM_ID"].ToString();
                                    string instrid = obj1["INSTR_ID"].ToString();
                                    string reaid = obj1["REA_ID"].ToString();
                                    string instrsn = obj1["INSTR_SN"].ToString();
                                    string groupno = obj1["GROUP_NO"].ToString();
                                    string planno = obj1["PLAN_NO"].ToString();
                                    string slop = "";
                                    string intercept = "";
                                    string errmsgs = "";
                                    if (isok == "Y")
                                    {
                                        // The equation text is split on 'X'. For "1.02X+0.35" the
                                        // slope is "1.02" and the intercept is "0.35", and for
                                        // "1.02X-0.35" the intercept is "-0.35". If there is no
                                        // 'X', index 1 throws and the row is skipped by the catch.
                                        slop = fangcheng.Split('X')[0].Trim();
                                        intercept = fangcheng.Split('X')[1].Trim().Replace("+", "");
                                    }
                                    else
                                    {
                                        // In this branch LINE_DATE_MSG must be a JSON array of
                                        // objects with an errline field. Their trimmed values are
                                        // joined with commas.
                                        JArray jerr = JArray.Parse(errmsg);
                                        foreach (var itemerr in jerr)
                                        {
                                            JObject objerr = JObject.Parse(itemerr.ToString());
                                            errmsgs += objerr["errline"].ToString().Trim() + ",";

                                        }
                                        // This drops the trailing comma, so the values "a" and "b"
                                        // give "a,b". If there were no error entries, the text
                                        // stays empty.
                                        if (errmsgs.Length > 0)
                                            errmsgs = errmsgs.Substring(0, errmsgs.Length - 1);
                                    }
                                    // Rows from Item2 are inserted only when no row already
                                    // matches on date, lab, item, group, instrument, reagent,
                                    // instrument SN and provider.
                                    strsql.Append("if not exists(select 'X' from biduidb.dbo.TB_LAB_QC_DATE_FANGCHENG where qc_date='" + QC_DATE + "' and lab_no='" + SqlText(labno) + "'  and item_id='" + SqlText(item_id) + "' and group_no='" + SqlText(groupno) + "' and instr_id='" + SqlText(instrid) + "' and rea_id='" + SqlText(reaid) + "' and instr_sn='" + SqlText(instrsn) + "' and SupperProvider='102477' )");
                                    // Only intercept, slope and error text carry computed values.
                                    // The range and conversion columns are written as empty
                                    // strings, and IsNull and IsTarget are written as 0 and 1.
                                    strsql.Append(" begin insert into biduidb.dbo.TB_LAB_QC_DATE_FANGCHENG(LAB_NO, ITEM_ID, QC_DATE, CREATOR, Intercept, Slope, LineRange, MaxConvert, MaxOriginal, MinConvert, MinOriginal, ErrMsg, PLAN_NO,CREATE_DATE,IsNull,IsTarget,SupperProvider,group_no,instr_id,rea_id,instr_sn) values(");
                                    strsql.Append("'" + SqlText(labno) + "','" + SqlText(item_id) + "','" + QC_DATE + "','102477','" + SqlText(intercept) + "','" + SqlText(slop) + "','','','','','','" + SqlText(errmsgs) + "','" + SqlText(planno) + "',getdate(),0,1,'102477','" + SqlText(groupno) + "','" + SqlText(instrid) + "','" + SqlText(reaid) + "','" + SqlText(instrsn) + "'); end ");
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }
                        else
                        {
                            // This branch handles the non-empty Item3 array. Its rows differ from
                            // the branch above in three ways: the flag key is isok, the error
                            // field is erriqc, and there is no existence guard.
                            JArray jArray = JArray.Parse(fangchengmsg);
                            foreach (var item1 in jArray)
                            {
                                try
                                {
                                    JObject obj1 = JObject.Parse(item1.ToString());
                                    string labno = obj1["LAB_NO"].ToString();
                                    string fangcheng = obj1["fangcheng"].ToString();
                                    string isok = obj1["isok"].ToString();
                                    string errmsg = obj1["LINE_DATE_MSG"].ToString();
                                    string item_id = obj1["ITEM_ID"].ToString();
                                    string instrid = obj1["INSTR_ID"].ToString();
                                    string reaid = obj1["REA_ID"].ToString();
                                    string instrsn = obj1["INSTR_SN"].ToString();
                                    string groupno = obj1["GROUP_NO"].ToString();
                                    string planno = obj1["PLAN_NO"].ToString();
                                    string slop = "";
                                    string intercept = "";
                                    string errmsgs = "";
                                    if (isok == "Y")
                                    {
                                        slop = fangcheng.Split('X')[0].Trim();
                                        // The 'X' split works the same way as in the branch above.
                                        intercept = fangcheng.Split('X')[1].Trim().Replace("+", "");
                                    }
                                    else
                                    {
                                        // Error text is built from erriqc values here, then joined
                                        // and trimmed in the same way as in the other branch.
                                        JArray jerr = JArray.Parse(errmsg);
                                        foreach (var itemerr in jerr)
                                        {
                                            JObject objerr = JObject.Parse(itemerr.ToString());
                                            errmsgs += objerr["erriqc"].ToString().Trim() + ",";
                                        }
                                        if (errmsgs.Length > 0)
                                            errmsgs = errmsgs.Substring(0, errmsgs.Length - 1);
                                    }
                                    // This insert runs without a not-exists check. A duplicate is
                                    // prevented only by the delete earlier in the same day's
                                    // batch.
                                    strsql.Append(" insert into biduidb.dbo.TB_LAB_QC_DATE_FANGCHENG(LAB_NO, ITEM_ID, QC_DATE, CREATOR, Intercept, Slope, LineRange, MaxConvert, MaxOriginal, MinConvert, MinOriginal, ErrMsg, PLAN_NO,CREATE_DATE,IsNull,IsTarget,SupperProvider,group_no,instr_id,rea_id,instr_sn) values(");
                                    strsql.Append("'" + SqlText(labno) + "','" + SqlText(item_id) + "','" + QC_DATE + "','102477','" + SqlText(intercept) + "','" + SqlText(slop) + "','','','','','','" + SqlText(errmsgs) + "','" + SqlText(planno) + "',getdate(),0,1,'102477','" + SqlText(groupno) + "','" + SqlText(instrid) + "','" + SqlText(reaid) + "','" + SqlText(instrsn) + "'); ");
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }

                    }
                    // A delete is appended on every day that passes the date check, so the text is
                    // never empty at this point. The whole accumulated batch runs once per day.
                    if (strsql.ToString() != "")
                        db.QueryExec(strsql.ToString());
                }

                // Success is reported with an empty data array. Nothing computed is returned to
                // the caller.
                return QComm.ToJsonData("{\"status\":\"1\",\"data\":[],\"msg\":\"获取成功！\"}");
            }
            else
            {
                // Any failed session check gets this error response, and no database work is done.
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }

        }
        /// <summary>
        /// 传入质控品的数据
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<HttpResponseMessage> CheckQCData(JObject obj)
        {
            // QCDATE is read from the request and passed to the checker for every item without
            // being changed.
            string jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;
            string qc_date = json.QCDATE;
            string LAB_NO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0") == true)
            {
                // Quotes in PROVIDER are doubled before it goes into the SQL text. The GROUP BY
                // returns each item once, in ITEM_ID order.
                string sql = " select t1.ITEM_ID from TB_COMPARE_QCSYSTEM t1,[QCCENTER].[dbo].tb_lab_info t2, [QCCENTER].[dbo].TB_ITEM_CENTER tm,TB_COMPARE_PLAN_INFO tp where t1.LAB_NO=t2.LAB_NO  and t1.ITEM_ID=tm.ITEM_ID and tp.PLAN_NO=t1.PLAN_NO and tp.SUPPER_PROVIDER='" + (PROVIDER ?? "").Replace("'", "''") + "' group by t1.ITEM_ID order by t1.ITEM_ID";
                SQLDatabase db = new SQLDatabase();
                DataTable dt = db.QueryDataTable(sql);
                // Each item's check is awaited before the next one starts, so the items are
                // processed one after another in the query's order.
                foreach (var item1 in dt.AsEnumerable())
                {
                    //根据项目检查哪些稀释物质做了，哪些没有做
                    await TB_YDYCompare.checkQCData(LAB_NO, PROVIDER, User_Token, UNO, qc_date, item1["ITEM_ID"].ToString());
                }
                // The reply does not depend on what the checks did. If a check throws, the
                // exception reaches the caller instead of this reply.
                return QComm.ToJsonData("{\"status\":\"1\",\"data\":[],\"msg\":\"获取成功！\"}");
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }
        #endregion
    }
}
