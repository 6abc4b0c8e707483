/*
 * Serves a lab's comparison and quality-control data as Web API actions. Most actions pass the
 * caller's token and a lab number to UserSession.ISLogin, always with "13" and "0". If that
 * passes, they call TB_YDYCompare, QcData or a direct query and wrap the result through QComm.
 * POST actions take a JObject body and read its fields by name. In GetLabSystem and GetIQCinfo the
 * lab id arrives encrypted in UNO and is decrypted before the session check. LoadLinearData and
 * GetOtherQcsystem hand the whole body to TB_YDYCompare.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage YDYLabPwd(string LAB_NO, string User_Token)
        {
            //只有该实验室本身（持其token）可以取
            if (!UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
                return QComm.ToJsonDataErr(0, null, "验证失败");
            // The stored password is decrypted and then MD5-hashed, so the caller receives the
            // hash rather than the plain text. Single quotes in LAB_NO are doubled before it goes
            // into the SQL string literal.
            string oldpwd = CommFun.GetMd5(CommFun.GetDecryptString(CommFun.QueryValue(string.Format("select password from qccenter.dbo.tb_lab_info where lab_no='{0}'", (LAB_NO ?? "").Replace("'", "''")))));
            return QComm.ResponseJson(1, oldpwd, "验证成功");
        }

        [HttpPost]
        public HttpResponseMessage GetLabSystem(JObject obj)
        {
            string jsonstr = JsonConvert.SerializeObject(obj);
            // Re-serializing the body and parsing it as dynamic lets the following lines read each
            // field by name into a string.
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;

            // UNO holds the lab id in encrypted form, and the decrypted value is what the token is
            // checked against.
            string uid = CommFun.GetDecryptString(UNO);

            if (UserSession.ISLogin(User_Token, uid, "13", "0"))
            {
                // The lab id is upper-cased only here, while GetIQCinfo passes it on exactly as
                // decrypted.
                return QComm.ToJsonData(TB_YDYCompare.GetLabSystem(uid.ToUpper(), PROVIDER));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage GetIQCinfo(JObject obj)
        {
            string jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);
            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string GROUP_NO = json.GROUP_NO;
            string ITEM_ID = json.ITEM_ID;
            string INSTR_ID = json.INSTR_ID;
            string INSTR_SN = json.INSTR_SN;
            string REA_ID = json.REA_ID;
            string QC_DATE=json.QC_DATE;
            string IQC_TYPE = json.IQC_TYPE;

            string uid = CommFun.GetDecryptString(UNO);

            if (UserSession.ISLogin(User_Token, uid, "13", "0"))
            {
                return QComm.ToJsonData(TB_YDYCompare.GetIQCinfo(uid, GROUP_NO, ITEM_ID, INSTR_ID, INSTR_SN, REA_ID, QC_DATE, IQC_TYPE));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }
        [HttpPost]
        public async Task<HttpResponseMessage> LoadLinearData(JObject obj)
        {
            return QComm.ToJsonData(await TB_YDYCompare.LoadLinearData(obj));
        }

        [HttpPost]
        public HttpResponseMessage GetOtherQcsystem(JObject obj)
        {
            return QComm.ToJsonData(TB_YDYCompare.GetOtherLabSystemInfo(obj));
        }

        [HttpGet]
        public HttpResponseMessage Get_YDY_LoadQcDateRangeData(string labNo, string startDate, string endDate, string itemId, string instrId, string reaId, string lotSubNo,string group_no,string instr_sn, string User_Token)
        {
            //只有该实验室本身（持其token）可以取
            if (!UserSession.ISLogin(User_Token, labNo, "13", "0"))
                return QComm.ToJsonDataErr(0, null, "验证失败");
            // Convert.ToDateTime throws on an unparseable date string, which fails the request
            // instead of returning an error envelope. A null date becomes DateTime.MinValue.
            return QComm.ResponseJson(1,
                 CommFun.DataTableToJson(
                     QcData.LoadQcValue(labNo, Convert.ToDateTime(startDate), Convert.ToDateTime(endDate), itemId,
                         instrId, reaId, lotSubNo,group_no,instr_sn, true)), "验证成功");
        }
    }
}
