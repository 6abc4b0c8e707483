/*
 * Serves the chart points of a comparison plan for one item. After a token check, it loads the
 * plan's lab systems for the QC date and reads IQC limits set per provider. Each distinct lab
 * system that DataSummary.ValidateLab accepts becomes one point per system level. The reply is
 * JSON with status 1, holding the sorted points, the plan's submitted-lab table and any validation
 * messages for the caller's own lab. It gives status 0 when no lab systems exist for that date.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {
        [HttpPost]
        public HttpResponseMessage GetChartPointLab(JObject obj)
        {

            // Round-trips the JObject through a string into a dynamic so fields can be read by
            // name; a field absent from the request leaves its string null.
            string objJson = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject<dynamic>(objJson);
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


            // The decrypted UNO is the caller's id: it goes to the login check and is later
            // compared with LAB_NO to decide whose validation errors are reported.
            string user_id = CommFun.GetDecryptString(UNO);
            //验证登录失效
            if (UserSession.ISLogin(User_Token, user_id, "13", "0") == true)
            {

                DataTable dt = new DataTable();

                #region 设置表信息

                // Columns added without a type are string columns too, so every value in dt is
                // text, including the position coordinates used for sorting at the end.
                dt.Columns.Add("LAB_NO", System.Type.GetType("System.String"));
                dt.Columns.Add("LAB_NAME", System.Type.GetType("System.String"));
                dt.Columns.Add("PLAN_NO");
                dt.Columns.Add("ITEM_ID");
                dt.Columns.Add("SYS_LEVEL");
                dt.Columns.Add("LAB_POSITION");
                dt.Columns.Add("LAB_POSITION_Y");
                dt.Columns.Add("LAB_POSITION_X");
                dt.Columns.Add("PLAN_NAME");

                #endregion

                //获取质控计划
                string PLAN_NO = json.PLAN_NO;

                // Fetched before the dtQC check, so the plan's submitted-lab table is returned as
                // submitlab in both status branches.
                DataTable dt3 = TB_YDYCompare.Get_YDY_CompareLABInfo(ITEM_ID, PLAN_NO);

                #region SP

                // Quotes are doubled to keep the SQL literal intact, and a null PLAN_NO queries
                // for an empty plan number; the result is passed unchanged to every ValidateLab
                // call.
                string SUPPER_PROVIDER = CommFun.QueryValue(
                    "select SUPPER_PROVIDER from tb_compare_plan_info where plan_no='" + (PLAN_NO ?? "").Replace("'", "''") + "'");

                #endregion


                var err = "";
                var dtQC = TB_YDYCompare.GetLabSystemByITEM_ID(ITEM_ID, QC_DATE, PLAN_NO);

                // With no lab systems for the date, the status 0 branch returns only dt's columns,
                // with no rows.
                if (dtQC != null && dtQC.Rows.Count > 0)
                {

                    var dt1 = TB_HRSET.GetValue("IQC", PROVIDER);
                    // Defaults apply when the provider has no IQC settings, or a setting is absent
                    // or not an integer: day 1, num 2, JMDPG_CV 100, JMDPG_NUM 1.
                    int day = 1;
                    int num = 2;


                    int JMDPG_CV = 100;
                    int JMDPG_NUM = 1;

                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        // Only the first row of each hr_type is read, and a parse failure is
                        // swallowed so the default stays; for example HR_VALUE "3" sets day to 3,
                        // while "3.5" leaves it at 1.
                        var temp = dt1.Select("hr_type='IQC_QCTIMES_DAY'");
                        if (temp != null && temp.Length > 0)
                        {
                            try
                            {
                                day = int.Parse(temp[0]["HR_VALUE"].ToString());
                            }
                            catch
                            {
                            }
                        }

                        temp = dt1.Select("hr_type='IQC_QCTIMES_YBNUM'");
                        if (temp != null && temp.Length > 0)
                        {
                            try
                            {
                                num = int.Parse(temp[0]["HR_VALUE"].ToString());
                            }
                            catch
                            {
                            }
                        }

                        temp = dt1.Select("hr_type='IQC_JMDPG_CV'");
                        if (temp != null && temp.Length > 0)
                        {
                            try
                            {
                                JMDPG_CV = int.Parse(temp[0]["HR_VALUE"].ToString());
                            }
                            catch
                            {
                            }
                        }

                        temp = dt1.Select("hr_type='IQC_JMDPG_NUM'");
                        if (temp != null && temp.Length > 0)
                        {
                            try
                            {
                                JMDPG_NUM = int.Parse(temp[0]["HR_VALUE"].ToString());
                            }
                            catch
                            {
                            }
                        }
                    }


                    // Distinct rows over these ten columns give one entry per lab system even when
                    // dtQC holds a row per level; SYS_LEVEL is left out here and recovered per row
                    // below.
                    var dtTag = dtQC.DefaultView.ToTable(true,
                        new string[]
                        {
                            "LAB_NO", "LAB_NAME", "ITEM_ID", "INSTR_ID", "REA_ID", "GROUP_NO", "INSTR_SN", "LAB_POSITION",
                            "LAB_POSITION_X", "LAB_POSITION_Y"
                        });

                    for (int m = 0; m < dtTag.Rows.Count; m++)
                    {
                        // ValidateLab returning true draws the system and false drops it silently;
                        // if it throws, its message may be collected in the catch below.
                        try
                        {
                            //判断是否通过验证
                            bool notcheck = DataSummary.ValidateLab(dtTag.Rows[m]["LAB_NO"].ToString(), QC_DATE,
                                dtTag.Rows[m]["ITEM_ID"].ToString(), dtTag.Rows[m]["INSTR_ID"].ToString(),
                                dtTag.Rows[m]["REA_ID"].ToString(), LOT_SUB_NO, dtTag.Rows[m]["GROUP_NO"].ToString(),
                                dtTag.Rows[m]["INSTR_SN"].ToString(), SUPPER_PROVIDER, day, num, JMDPG_NUM,
                                JMDPG_CV);

                            //是否显示在图形上
                            if (notcheck)
                            {
                                // Re-selects every dtQC row of this system so a point is added per
                                // row, each with its own SYS_LEVEL, while the other values come
                                // from the distinct row; a system with levels 1 and 2 yields two
                                // points at the same position.
                                var dtTemp = dtQC.Select("lab_no='" + dtTag.Rows[m]["LAB_NO"].ToString() +
                                                         "' and item_id='" + dtTag.Rows[m]["ITEM_ID"].ToString() +
                                                         "' and instr_id='" + dtTag.Rows[m]["INSTR_ID"].ToString() +
                                                         "' and rea_id='" + dtTag.Rows[m]["REA_ID"].ToString() +
                                                         "' and GROUP_NO='" + dtTag.Rows[m]["GROUP_NO"].ToString() +
                                                         "' and INSTR_SN='" + dtTag.Rows[m]["INSTR_SN"].ToString() + "'");

                                for (int i = 0; i < dtTemp.Length; i++)
                                {
                                    DataRow DataRow1 = dt.NewRow();
                                    DataRow1["LAB_NO"] = dtTag.Rows[m]["LAB_NO"].ToString();
                                    DataRow1["LAB_NAME"] = dtTag.Rows[m]["LAB_NAME"].ToString();
                                    DataRow1["ITEM_ID"] = dtTag.Rows[m]["ITEM_ID"].ToString();
                                    DataRow1["SYS_LEVEL"] = dtTemp[i]["SYS_LEVEL"].ToString();
                                    DataRow1["LAB_POSITION"] = dtTag.Rows[m]["LAB_POSITION"].ToString();
                                    DataRow1["LAB_POSITION_X"] = dtTag.Rows[m]["LAB_POSITION_X"].ToString();
                                    DataRow1["LAB_POSITION_Y"] = dtTag.Rows[m]["LAB_POSITION_Y"].ToString();
                                    dt.Rows.Add(DataRow1);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exception.ToString starts with the type name and message. The text
                            // up to the first full-width exclamation mark is kept, the
                            // "System.Exception: " prefix is removed and one mark is re-appended.
                            // Only failures of the lab equal to user_id are accumulated; failures
                            // of other labs just leave out their points.
                            string s2 = ex.ToString();
                            string[] ss = s2.Split('！');
                            if (ss != null && ss.Length > 0)
                                if (dtTag.Rows[m]["LAB_NO"].ToString() == user_id)
                                    err = err + ss[0].ToString().Replace("System.Exception: ", "") + "！";
                        }
                    }

                    if (dt != null)
                    {
                        // LAB_POSITION_Y is a string column, so the descending sort compares text:
                        // "9" comes before "10".
                        dt.DefaultView.Sort = "LAB_POSITION_Y desc";
                        dt = dt.DefaultView.ToTable();
                    }

                    // The JSON is built by concatenation. Only msg goes through
                    // JsonConvert.ToString, which quotes and escapes it; both tables are inserted
                    // as DataTableToJson produces them.
                    return
                        QComm.ToJsonData("{\"status\":\"1\",\"data\":" + CommFun.DataTableToJson(dt) + ",\"submitlab\":" +
                                         CommFun.DataTableToJson(dt3) + ",\"msg\":" + JsonConvert.ToString(err) + "}");
                }
                else
                {
                    // The status 0 message names QC_DATE, and data holds the empty dt.
                    return
                        QComm.ToJsonData("{\"status\":\"0\",\"data\":" + CommFun.DataTableToJson(dt) +
                                         ",\"submitlab\":" + CommFun.DataTableToJson(dt3) + ",\"msg\":" +
                                         JsonConvert.ToString(QC_DATE + "当天没有符合条件的连线！") + "}");
                }
            }
            else
            {
                //验证失效
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }
    }
}
