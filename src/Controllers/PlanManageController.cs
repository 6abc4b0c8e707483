/*
 * Exposes HTTP endpoints for production inspection plans: loading, saving, submitting and removing
 * plans, linking lab samples to a plan, checking sample numbers for duplicates, recording and
 * approving lab results, and producing comparison reports as PDFs. Most POST actions follow the
 * same path: the JSON body is re-read as a dynamic object, the `UNO` field is decrypted, and
 * `UserSession.ISLogin` is checked with the user token before the call is passed to a
 * `TB_PLAN_INFO`, `TB_COMPARE_PLAN_INFO` or `TB_YDYCompare` method. Each result is wrapped by
 * `QComm.ToJsonData`; a failed check returns `QComm.ToJsonDataErr` instead. The report, picture
 * and reported-lab actions skip this step and pass the raw request object to `COMPARE_REPORT`.
 * `DownLoadPdf` is the one GET action, and it streams a report file from disk.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.UI.WebControls;
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using GalvoZa.WebIQC;

namespace GalvoZa.Controllers
{
    /// <summary>
    /// Holds no fields, so each action gets all of its state from its own request body or query
    /// string.
    /// </summary>
    public class PlanManageController : ApiController
    {

        /// <summary>
        /// 获取生产计划信息
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage LoadPlanInfoByPlanNO(JObject obj)
        {
            // Serialising the `JObject` and reading it back as `dynamic` lets fields be read by
            // name. A field missing from the body reads as null, not as an error, so later calls
            // can receive null arguments.
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String PLAN_NO = json.PLAN_NO;
            String Flag = json.Flag;
            String SUPPER_PROVIDER = json.SUPPER_PROVIDER;
            // `UNO` arrives encrypted. Only the decrypted value is used, both for the login check
            // and, in some actions, as the caller's own number passed to the data layer.
            String _UNO = CommFun.GetDecryptString(UNO);

            // Every guarded action in this controller calls `ISLogin` with the same two fixed
            // trailing arguments. The token and the decrypted number must match for the data call
            // to run at all.
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // `Flag` goes through as the raw string from the body, and this action does no
                // parsing or validation of it.
                return QComm.ToJsonData(TB_PLAN_INFO.LoadPlanAndItemInfo(PLAN_NO, Flag));
            }
            else
            {
                // A failed check returns code 0 with no data and a fixed message. No data method
                // runs.
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        /// <summary>
        /// 获取生产计划中出现了重复检测检验的数目
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage LoadRepeatTestNum(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            // `UNO` is decrypted and checked, but the count lookup below is keyed only by the
            // provider from the body.
            String _UNO = CommFun.GetDecryptString(UNO);
            String SUPPER_PROVIDER = json.SUPPER_PROVIDER;

            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // The provider value comes from the request body, not from the decrypted caller
                // number.
                return QComm.ToJsonData(TB_PLAN_INFO.LoadRepeatTestNum(SUPPER_PROVIDER));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        /// <summary>
        /// 获取生产计划信息
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage LoadPlanInfo(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String keyword = json.keyword;
            // The keyword is HTML-decoded only when present, so a null or empty keyword reaches
            // `LoadPlanInfo` unchanged.
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = HttpUtility.HtmlDecode(keyword);
            }

            string status = json.status;  //条件检索状态
            string _UNO = CommFun.GetDecryptString(UNO);

            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // Unlike `LoadPlanInfoByPlanNO`, this passes the decrypted caller number, which
                // scopes the listing to that caller together with the keyword and the `status`
                // filter.
                return QComm.ToJsonData(TB_PLAN_INFO.LoadPlanInfo(keyword, _UNO, status));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }


        /// <summary>
        /// 删除计划
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RemovePlanInfo(JObject obj)
        {

            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String labnos = json.labnos;
            String Flag = json.Flag;
            String PLAN_NO = json.PLAN_NO;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // `labnos` is passed as a single string, so any splitting into several lab numbers
                // happens in `RemovePlanInfo`, not here.
                return QComm.ToJsonData(TB_PLAN_INFO.RemovePlanInfo(PLAN_NO, labnos, Flag));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }


        /// <summary>
        /// 提交计划
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage TongPlanInfo(JObject obj)
        {

            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String Flag = json.Flag;
            String PLAN_NO = json.PLAN_NO;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // Submitting a plan takes only the plan number and `Flag`, so whatever the plan
                // contains must already have been saved through `SavePlanInfo`.
                return QComm.ToJsonData(TB_PLAN_INFO.TongPlanInfo(PLAN_NO, Flag));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        /// <summary>
        /// 保存计划
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage SavePlanInfo(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String Flag = json.Flag;
            // `planinfo` and `iteminfo` are read as strings, so the client sends them as
            // already-serialised text. They are not nested JSON objects.
            String planinfo = json.planinfo;
            String iteminfo = json.iteminfo;
            String yangbenhao = json.yangbenhao;
            String ISEdit = json.ISEdit;
            String planno = json.planno;
            String _UNO = CommFun.GetDecryptString(UNO);
            String supper_provider = json.supper_provider;
            String isrand = json.isrand;
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // The argument order differs from the order the fields are read: `isrand` comes
                // before `supper_provider`. Keep this order in mind when changing the signature of
                // `SavePlanInfo`.
                return QComm.ToJsonData(TB_PLAN_INFO.SavePlanInfo(planinfo, iteminfo, yangbenhao, ISEdit, planno,isrand, supper_provider));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        //计划对应的检测记录表
        [HttpPost]
        public HttpResponseMessage LoadLabPlan(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String keyword = json.keyword;
            String PLAN_PROVIDER = json.PLAN_PROVIDER;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // This keyword is URL-decoded, and only after the login check passes.
                // `LoadPlanInfo` HTML-decodes its keyword instead, so the two endpoints expect
                // differently encoded input.
                keyword = HttpUtility.UrlDecode(keyword);
                return QComm.ToJsonData(TB_COMPARE_PLAN_INFO.GetLabReportInfo(keyword, _UNO, PLAN_PROVIDER));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }


        }


        //查询计划质量系统
        [HttpPost]
        public HttpResponseMessage LoadLabItemQcSystem(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String PLAN_NO = json.PLAN_NO;
            String ITEM_ID = json.ITEM_ID;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // The decrypted caller number comes first, ahead of the plan number and item id
                // taken from the body.
                return QComm.ToJsonData(TB_YDYCompare.LoadLabItemQcSystem(_UNO, PLAN_NO, ITEM_ID));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }
        //查询实验室检测结论
        [HttpPost]
        public HttpResponseMessage LoadLabResult(JObject obj)
        {

            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String PLAN_NO = json.PLAN_NO;
            String PROVIDER = json.PROVIDER;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // The lab comparison result is scoped by the caller number, the plan number and
                // the `PROVIDER` field from the body.
                return QComm.ToJsonData(TB_YDYCompare.Get_YDY_LABCompareResult(_UNO, PLAN_NO, PROVIDER));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }



        #region 检测计划内容的该样品明细情况

        /// <summary>
        /// 对应的检测-该样品明细情况
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage LoadPlanVsLab(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String PLAN_NO = json.PLAN_NO;
            String PLAN_PROVIDER = json.PLAN_PROVIDER;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // This needs both the plan number and the plan provider, plus the caller number,
                // to pick the sample details for one plan.
                return QComm.ToJsonData(TB_PLAN_INFO.LoadPlanVsLab(_UNO, PLAN_NO, PLAN_PROVIDER));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }
        /// <summary>
        /// 设置检测计划-该样品明细情况
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage SetPlanVsLab(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String PLAN_NO = json.PLAN_NO;
            // The JSON key is `lab_nos`, with an underscore, unlike `labnos` in `RemovePlanInfo`.
            // A client sending `labnos` here would pass null.
            String labnos = json.lab_nos;
            String start_lab= json.start_lab;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // `start_lab` is forwarded as a string with the plan number and the lab numbers,
                // and its meaning is left to `SetPlanVsLab`.
                return QComm.ToJsonData(TB_PLAN_INFO.SetPlanVsLab(PLAN_NO, labnos, start_lab));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }
        [HttpPost]
        public HttpResponseMessage RemovePlanVsLab(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String PLAN_NO = json.PLAN_NO;
            // This removes one link: the key is the singular `labno`, unlike the plural list used
            // by `SetPlanVsLab`.
            String labno = json.labno;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                return QComm.ToJsonData(TB_PLAN_INFO.RemovePlanVsLab(PLAN_NO, labno));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        #endregion
        /// <summary>
        /// 选择检测样品的检测项目列表
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage LoadSubmitReultLab(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String PLAN_NO = json.PLAN_NO;
            // The JSON key is `Flag`, while the local name is `FLAG`.
            String FLAG = json.Flag;
            String _UNO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                return QComm.ToJsonData(TB_PLAN_INFO.LoadSubmitReultLab(PLAN_NO, FLAG));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        /// <summary>
        /// 检测样品时检测样品是否在计划中出现重复
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>

        [HttpPost]
        public HttpResponseMessage CheckPlanYangBenHao(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string _UNO = CommFun.GetDecryptString(UNO);
            string PLAN_NO = json.PLAN_NO;
            // The JSON key is the upper-case `YANGBENHAO`, while `SavePlanInfo` reads a lower-case
            // `yangbenhao`.
            string yangbenhao = json.YANGBENHAO;
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                return QComm.ToJsonData(TB_PLAN_INFO.CheckPlanYangBenHao(PLAN_NO, yangbenhao));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage checkyangbenno(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string _UNO = CommFun.GetDecryptString(UNO);
            string PLAN_NO = json.PLAN_NO;
            // This reads `YBNO` and calls `CheckLABYangBenHao`, whereas `CheckPlanYangBenHao`
            // reads `YANGBENHAO`. The two checks take different keys and call different data
            // methods.
            string YBNO = json.YBNO;
            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                return QComm.ToJsonData(TB_PLAN_INFO.CheckLABYangBenHao(PLAN_NO, YBNO));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }



        /// <summary>
        /// 给供应商填写检测结论结果
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage SaveLabResult(JObject obj)
        {
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String _UNO = CommFun.GetDecryptString(UNO);   //供应商编号
            String PLAN_NO = json.PLAN_NO;
            String ItemInfo = json.ItemInfo;
            String ybdata = json.ybdata;

            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // The caller number that `SaveLabResult` receives comes from the decrypted `UNO`
                // only, so the result is saved under the number that passed the login check.
                return QComm.ToJsonData(TB_PLAN_INFO.SaveLabResult(_UNO, PLAN_NO, ItemInfo, ybdata));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        /// <summary>
        /// 审批检测结果
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage submitResult(JObject obj)
        {

            var request = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(request);
            String User_Token = json.User_Token;
            String UNO = json.UNO;
            String _UNO = CommFun.GetDecryptString(UNO);   //供应商编号
            String PLAN_NO = json.PLAN_NO;
            String ItemInfo = json.ItemInfo;
            String ybdata = json.ybdata;

            if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
            {
                // This takes the same four inputs as `SaveLabResult` but calls `submitLABResult`.
                // A client can therefore save and approve with the same body, and only the
                // endpoint differs.
                return QComm.ToJsonData(TB_PLAN_INFO.submitLABResult(_UNO, PLAN_NO, ItemInfo, ybdata));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        //已发送的检测计划
        [HttpPost]
        public HttpResponseMessage LoadLabsubmitPlan(JObject obj)
        {
            // No token or number check runs in this action. The whole request object goes to
            // `LoadLabsubmitPlan`, which reads whatever fields it needs.
            return QComm.ToJsonData(TB_COMPARE_PLAN_INFO.LoadLabsubmitPlan(obj));
        }


        /// <summary>
        /// PDF生成对比报告
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage CreatePdf(JObject obj)
        {
            // As with the other report actions, nothing is validated here. The raw object is
            // passed on, and the result is wrapped as JSON.
            return QComm.ToJsonData(COMPARE_REPORT.CreatePdf(obj));
        }
        [HttpPost]
        //生成本实验室的对比报告
        public HttpResponseMessage CreatePdfHZ(JObject obj)
        {
            return QComm.ToJsonData(COMPARE_REPORT.CreatePdf_ZJ(obj));
        }
        /// <summary>
        /// Each `CreatePdfHZ` variant differs only in which `COMPARE_REPORT` method it calls. All
        /// of them take the same raw request object.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage CreatePdfHZNew(JObject obj)
        {
            return QComm.ToJsonData(COMPARE_REPORT.CreatePdf_ZJ_New(obj));
        }
        [HttpPost]
        public HttpResponseMessage CreatePdfHZThree(JObject obj)
        {
            return QComm.ToJsonData(COMPARE_REPORT.CreatePdf_ZJ_Three(obj));

        }

        [HttpPost]
        //生成向各检测实验室的对比报告
        public HttpResponseMessage CreatePdfHZ_LJ(JObject obj)
        {
            return QComm.ToJsonData(COMPARE_REPORT.CreatePdf_ZJ_LJ(obj));
        }
        [HttpPost]
        public HttpResponseMessage CreatePdfHZ_LJ_New(JObject obj)
        {
            return QComm.ToJsonData(COMPARE_REPORT.CreatePdf_ZJ_LJ_New(obj));
        }


        /// <summary>
        /// This is the last of the `CreatePdfHZ_LJ` variants and maps one-to-one onto
        /// `CreatePdf_ZJ_LJ_Three`.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage CreatePdfHZ_LJ_Three(JObject obj)
        {
            return QComm.ToJsonData(COMPARE_REPORT.CreatePdf_ZJ_LJ_Three(obj));
        }

        /// <summary>
        /// 保存图片
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage SavePic(JObject obj)
        {
            // Picture data and any naming come from the request object. Where the picture is
            // stored is decided in `COMPARE_REPORT.SavePic`.
            return QComm.ToJsonData(COMPARE_REPORT.SavePic(obj));
        }



        #region 下载报告

        /// <summary>
        /// The parameters bind from the query string. Every failure, whether a bad login, a
        /// rejected name, a denied lab or a missing file, ends as an empty 204 response rather than
        /// an error status.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage DownLoadPdf(String PLAN_NO, String User_Token, String UNO, String filename, String LAB_NO, String filetype)
        {
            // The try block wraps the decryption, the session check and the file open, so an
            // exception from any of them becomes the same 204 response.
            try
            {
                String _UNO = CommFun.GetDecryptString(UNO);
                if (UserSession.ISLogin(User_Token, _UNO, "13", "0") == true)
                {
                    // A missing lab number, an empty one, or the literal text "null" sent by a
                    // client falls back to the caller's own number. In that case a lab downloads
                    // from its own report folder. The request is then refused if any of the four
                    // name parts holds a slash or backslash, or if `CanSeeLab` denies the caller
                    // access to that lab and plan.
                    if (LAB_NO == null || LAB_NO == "null" || LAB_NO == "")
                        LAB_NO = _UNO;
                    //文件只在该实验室的报告目录中，且只有实验室本身或计划提供者可以下载
                    if ((LAB_NO + PLAN_NO + filename + filetype).IndexOfAny(new[] { '/', '\\' }) >= 0 || !UserSession.CanSeeLab(_UNO, LAB_NO, PLAN_NO))
                        return new HttpResponseMessage(HttpStatusCode.NoContent);
                    // Example: with lab `L1`, plan `P9`, filename `a` and type `pdf`, the path is
                    // `Data/Report/L1/L1_P9_a.pdf`. An empty filename gives `L1_P9.pdf`. `MapPath`
                    // resolves the relative path against the current request's virtual location.
                    String path = HttpContext.Current.Server.MapPath("../../Data/Report/" + LAB_NO + "/" + LAB_NO + "_" + PLAN_NO + (string.IsNullOrEmpty(filename) ? "" : "_" + filename) + "." + filetype);
                    // `FileMode.Open` throws if the file does not exist, and the catch below turns
                    // that into a 204. The `FileShare.Read` flag lets other readers open the same
                    // report at the same time.
                    System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                    // The stream is not closed here, because `StreamContent` reads from it while
                    // the response body is written.
                    result.Content = new StreamContent(fs);
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    // The suggested download name drops the optional filename part. For example,
                    // `L1_P9_a.pdf` is offered as `L1_P9.pdf`.
                    result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = LAB_NO + "_" + PLAN_NO + "." + filetype
                    };

                    return result;
                }
                // This is reached only when the login check fails. It returns the same empty 204
                // as a refused or failed download.
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            catch (Exception)
            {
                // Any exception is swallowed, so callers cannot tell a missing file from a
                // decryption error.
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
        }

        #endregion

        /// <summary>
        /// 获取已报告计划的LAB信息
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetReportedLABInfo(JObject obj)
        {
            // As with the PDF actions, no session check runs here, and the raw request object goes
            // straight to `GetReportedLABInfo`.
            return QComm.ToJsonData(COMPARE_REPORT.GetReportedLABInfo(obj));
        }
    }
}
