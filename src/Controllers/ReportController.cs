/*
 * Serves the data for a report that compares patient sample results between two laboratories,
 * through POST endpoints. Each action reads User_Token and an encrypted UNO from the JSON body,
 * decrypts UNO, and checks the session with UserSession.ISLogin before any query. A failed check
 * answers with ERROR_CODE "0". Three actions let a client pick a plan, an item and a lab in turn
 * through TB_YDYCompare, and LoadLotSubNo lists the lot sub numbers that both labs share.
 * LoadCompareData then gathers each lab's patient results and daily QC means and hands them to
 * Linear.GetDemingQcRange.
 */
using GalvoZa.WebApiServer;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using GalvoZa.WebApiCom;

namespace GalvoZa.Controllers
{
    /// <summary>
    /// 应对应比对报告
    /// </summary>
    public class ReportController : ApiController
    {
        [HttpPost]
        public IHttpActionResult LoadPlanById(JObject obj)
        {
            var token = obj["User_Token"].ToString();
            var unoStr = obj["UNO"].ToString();
            // The decrypted UNO is the session key for ISLogin, and in this action it is also the
            // lab whose plans are loaded.
            var uno = CommFun.GetDecryptString(unoStr);
            //验证登录状态
            if (!UserSession.ISLogin(token, uno, "13", "0")) return Json(new {ERROR_CODE = "0", ERROR_MSG = "校验失败" });

            var data = TB_YDYCompare.LoadPlanByLab(uno);

            return Json(new { ERROR_CODE = "1", err_msg = "success", result = data });
        }

        [HttpPost]
        public IHttpActionResult LoadItemByPlan(JObject obj)
        {
            var token = obj["User_Token"].ToString();
            var unoStr = obj["UNO"].ToString();
            var uno = CommFun.GetDecryptString(unoStr);
            //验证登录状态
            if (!UserSession.ISLogin(token, uno, "13", "0")) return Json(new { ERROR_CODE = "0", ERROR_MSG = "校验失败" });

            var planNo = obj["PLAN_NO"].ToString();
            var data = TB_YDYCompare.LoadItemByPlan(planNo);

            return Json(new { ERROR_CODE = "1", err_msg = "success", result = data });
        }

        [HttpPost]
        public IHttpActionResult LoadLabByPlan(JObject obj)
        {
            var token = obj["User_Token"].ToString();
            var unoStr = obj["UNO"].ToString();
            var uno = CommFun.GetDecryptString(unoStr);
            //验证登录状态
            if (!UserSession.ISLogin(token, uno, "13", "0")) return Json(new { ERROR_CODE = "0", ERROR_MSG = "校验失败" });
            var planNo = obj["PLAN_NO"].ToString();
            var itemId = obj["ITEM_ID"].ToString();
            var data = TB_YDYCompare.LoadLabByPlan(planNo, itemId);

            return Json(new { ERROR_CODE = "1", err_msg = "success", result = data });
        }

        [HttpPost]
        public IHttpActionResult LoadCompareData(JObject obj)
        {
            var token = obj["User_Token"].ToString();
            var unoStr = obj["UNO"].ToString();
            var uno = CommFun.GetDecryptString(unoStr);

            //验证登录状态
            if (!UserSession.ISLogin(token, uno, "13", "0")) return Json(new { ERROR_CODE = "0", ERROR_MSG = "校验失败" });

            var planNo = obj["PLAN_NO"].ToString();
            var itemId = obj["ITEM_ID"].ToString();
            // LOT_SUB_NO is a comma-separated list such as "A1,B2"; it is split below and also
            // passed whole to LoadQcDayMean.
            var lotSubNoStr = obj["LOT_SUB_NO"].ToString();
            var fromLabNo = obj["FROM_LAB_NO"].ToString();
            var toLabNo = obj["TO_LAB_NO"].ToString();

            //先查病人样本数据
            var fromLabPatData = TB_YDYCompare.LoadCompareData(planNo, fromLabNo, itemId);
            // Any missing step stops the action with ERROR_CODE "0" and a message naming the lab
            // that failed, so range is computed only when both labs have patient data, a detection
            // system and QC means.
            if(fromLabPatData == null || fromLabPatData.Rows.Count ==0) return Json(new { ERROR_CODE = "0", err_msg = $"加载{fromLabNo}病人样本比对数据失败", result = "" });
            // Rows are grouped by lot_no, and each group becomes one array of qcresult values, so
            // fromLabs holds one double[] per lot. A qcresult that double.Parse can't read throws,
            // since nothing here catches it.
            var labDatas = from r in fromLabPatData.AsEnumerable()
                            group r by new { LotNo = r["lot_no"] } into g
                            select g;
            var fromLabs = new List<double[]>();
            foreach(var grp in labDatas)
            {
                fromLabs.Add(grp.Select(item => double.Parse(item["qcresult"].ToString())).ToArray());
            }
            //再查参考实验室病人样本数据
            var toLabPatData = TB_YDYCompare.LoadCompareData(planNo, toLabNo, itemId);
            if (toLabPatData == null || toLabPatData.Rows.Count == 0) return Json(new { ERROR_CODE = "0", err_msg = $"加载{toLabNo}病人样本比对数据失败", result = "" });

            var toLabs = new List<double[]>();
            // The reference lab's rows get the same grouping, so toLabs has one double[] per
            // lot_no, as fromLabs does.
            labDatas = from r in toLabPatData.AsEnumerable()
                       group r by new { LotNo = r["lot_no"] } into g
                       select g;
            foreach (var grp in labDatas)
            {
                toLabs.Add(grp.Select(item => double.Parse(item["qcresult"].ToString())).ToArray());
            }

            var lotSubNos = lotSubNoStr.Split(',');
            var qcDate = "";

            //检测系统
            var sys1 = TB_YDYCompare.LoadSystem(planNo, fromLabNo,itemId);
            if (sys1 == null || sys1.Rows.Count == 0) return Json(new { ERROR_CODE = "0", err_msg = $"加载{fromLabNo}检测系统失败", result = "" });
            // The QC date is the first system row's LAST_MODIFY_DATE reduced to yyyy-MM-dd, and
            // that row's instr_id and rea_id select which QC means load.
            qcDate = DateTime.Parse(sys1.Rows[0]["LAST_MODIFY_DATE"].ToString()).ToString("yyyy-MM-dd");
            //查询质控均值数据
            var lab1QcMean = QcData.LoadQcDayMean(fromLabNo, qcDate, lotSubNoStr, itemId, sys1.Rows[0]["instr_id"].ToString(), sys1.Rows[0]["rea_id"].ToString());
            if (lab1QcMean == null || lab1QcMean.Rows.Count == 0) return Json(new { ERROR_CODE = "0", err_msg = $"加载{fromLabNo}室内质控数据失败", result = "" });
            //检测系统
            var sys2 = TB_YDYCompare.LoadSystem(planNo, toLabNo, itemId);
            if (sys2 == null || sys2.Rows.Count == 0) return Json(new { ERROR_CODE = "0", err_msg = $"加载{toLabNo}检测系统失败", result = "" });
            // qcDate is reassigned so that the reference lab's QC means use its own system's date.
            qcDate = DateTime.Parse(sys2.Rows[0]["LAST_MODIFY_DATE"].ToString()).ToString("yyyy-MM-dd");
            var lab2QcMean = QcData.LoadQcDayMean(toLabNo, qcDate, lotSubNoStr, itemId, sys2.Rows[0]["instr_id"].ToString(), sys2.Rows[0]["rea_id"].ToString());
            if (lab2QcMean == null || lab2QcMean.Rows.Count == 0) return Json(new { ERROR_CODE = "0", err_msg = $"加载{toLabNo}室内质控数据失败", result = "" });


            var qcMean1 = new List<double[]>();
            var qcMean2 = new List<double[]>();
            // Each list gets one single-value array per requested lot sub number, in the given
            // order, so index i in both lists refers to the same lot sub number. A lot sub number
            // with no mean row adds new double[1], which is {0}; for "A1,B2" with only A1 found,
            // qcMean1 is [[mean of A1],[0]].
            for (var i=0;i < lotSubNos.Length; i++)
            {
                // Doubling single quotes keeps a quote in the value from ending the string literal
                // in the DataTable.Select filter; only the first matching row's mean is used.
                var lotSubNo = lotSubNos[i].Replace("'", "''");
                var qmRows = lab1QcMean.Select($"lot_sub_no='{lotSubNo}'");
                if(qmRows != null && qmRows.Length>0)
                    qcMean1.Add(new double[] { double.Parse(qmRows[0]["mean"].ToString())});
                else
                    qcMean1.Add(new double[1]);

                qmRows = lab2QcMean.Select($"lot_sub_no='{lotSubNo}'");
                if (qmRows != null && qmRows.Length > 0)
                    qcMean2.Add(new double[] { double.Parse(qmRows[0]["mean"].ToString()) });
                else
                    qcMean2.Add(new double[1]);
            }

            var range = Linear.GetDemingQcRange(fromLabs, toLabs, qcMean1, qcMean2);
            return Json(new { ERROR_CODE = "1", err_msg = "success", result = new { FromLabData = fromLabPatData, ToLabData = toLabPatData, Lab1Mean = lab1QcMean, Lab2Mean = lab2QcMean, range = range } });

        }

        [HttpPost]
        public IHttpActionResult LoadLotSubNo(JObject obj)
        {
            var token = obj["User_Token"].ToString();
            var unoStr = obj["UNO"].ToString();
            var uno = CommFun.GetDecryptString(unoStr);
            //验证登录状态
            if (!UserSession.ISLogin(token, uno, "13", "0")) return Json(new { ERROR_CODE = "0", ERROR_MSG = "校验失败" });
            var planNo = obj["PLAN_NO"].ToString();
            var itemId = obj["ITEM_ID"].ToString();
            var fromLabNo = obj["FROM_LAB_NO"].ToString();
            var toLabNo = obj["TO_LAB_NO"].ToString();

            var fromLab = TB_YDYCompare.LoadLotSubNo(planNo, fromLabNo, itemId);
            var toLab = TB_YDYCompare.LoadLotSubNo(planNo, toLabNo, itemId);
            // DataRowComparer.Default compares rows by their column values, so this keeps the
            // distinct rows that appear in both labs' lot sub number tables.
            var r = fromLab.AsEnumerable().Intersect(toLab.AsEnumerable(), DataRowComparer.Default);
            var data= new DataTable();
            // CopyToDataTable throws on an empty sequence, hence the count check; with no shared
            // rows the result is an empty DataTable with no columns.
            if (r != null && r.Count() > 0)
                data= r.CopyToDataTable();
            return Json(new { ERROR_CODE = "1", err_msg = "success", result = data });
        }
    }
}
