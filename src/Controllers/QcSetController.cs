/*
 * Exposes Web API actions that read and save setting records, TEA assignments and item class data,
 * each reading fields from the posted JSON by name. Every action decrypts the UNO field with
 * CommFun.GetDecryptString and checks the session with UserSession.ISLogin, using User_Token and
 * that decrypted UNO. Only after that check does it call a TB_HRSET or TB_ITEM_CENTER method and
 * wrap the result with QComm.ToJsonData. A failed check returns QComm.ToJsonDataErr with the fixed
 * failure message instead. The actions share no state, so they can be called in any order.
 */
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Web.Http;

namespace GalvoZa.Controllers
{
    public class QcSetController : ApiController
    {

        [HttpPost]
        public HttpResponseMessage SaveSet(JObject obj)
        {
            // Round-tripping the JObject through a string yields a dynamic JObject whose fields
            // are read by name below; a field absent from the request reads as null.
            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            // UNO arrives encrypted; the decrypted value is both the identity passed to ISLogin
            // and the owner key passed to SaveSet.
            string UNO= CommFun.GetDecryptString((string)jobj.UNO);

            string ParentType = jobj.ParentType;
            string ItemInfo = jobj.ItemInfo;
            string ItemInfoFxp= jobj.ItemInfoFxp;
            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                
                // ParentType, ItemInfo and ItemInfoFxp are passed on exactly as received, with no
                // parsing or checks here.
                return QComm.ToJsonData(TB_HRSET.SaveSet(ParentType, ItemInfo, ItemInfoFxp,UNO));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage LoadHRSetInfo(JObject obj)
        {
            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            string UNO = CommFun.GetDecryptString((string)jobj.UNO);

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                // The load is keyed only by the caller's decrypted UNO, so each user gets their
                // own settings.
                return QComm.ToJsonData(TB_HRSET.LoadHRSetAllInfo(UNO));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage LoadHrSet(JObject obj)//加载个人项目设置信息的
        {

            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            // ParentType and PLAN_PROVIDER are read with ToString, so the request must carry both;
            // calling ToString on a missing field fails at runtime before the login check is
            // reached.
            string ParentType = jobj.ParentType.ToString();
            string UNO = CommFun.GetDecryptString((string)jobj.UNO);
            string PlanProvider= jobj.PLAN_PROVIDER.ToString();

            // Only a caller whose decrypted UNO is "admin" in any letter case may name another
            // provider. For example, UNO "Admin" with PLAN_PROVIDER "u01" loads u01, while UNO
            // "u02" sending "u01" loads u02.
            if (UNO.ToLower() != "admin") PlanProvider = UNO;

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {                
                return QComm.ToJsonData(TB_HRSET.LoadHRSetInfo(ParentType, PlanProvider));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage SaveTea(JObject obj)//保存个人项目设置信息的
        {

            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            // The ItemInfo field is the payload handed to SaveTea under the resolved provider.
            string MODEL = jobj.ItemInfo;
            string UNO = CommFun.GetDecryptString((string)jobj.UNO);
            string PlanProvider = jobj.PLAN_PROVIDER.ToString();

            // The same admin rule as in LoadHrSet applies, so non-admin callers can only save
            // under their own UNO.
            if (UNO.ToLower() != "admin") PlanProvider = UNO;

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                return QComm.ToJsonData(TB_HRSET.SaveTea(MODEL, PlanProvider));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage RemoveTea(JObject obj)
        {

            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            string ITEM_ID = jobj.ITEM_ID;
            string UNO = CommFun.GetDecryptString((string)jobj.UNO);
            string TEA_ID = jobj.TEA_ID;
            // TEA_ID, ITEM_ID and RowIndex are kept as strings and passed unchanged, together with
            // the caller's UNO.
            string RowIndex = jobj.RowIndex;

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                return QComm.ToJsonData(TB_HRSET.RemoveTea(TEA_ID, ITEM_ID, RowIndex, UNO));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage LoadUserTea(JObject obj)
        {
            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            string UNO = CommFun.GetDecryptString((string)jobj.UNO);

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                // The result is keyed only by the caller's decrypted UNO.
                return QComm.ToJsonData(TB_HRSET.LoadUserTea(UNO));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null,"验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage LoadQCSetFxp(JObject obj)//加载个人项目设置信息的
        {

            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            string UNO = CommFun.GetDecryptString((string)jobj.UNO);
            string PlanProvider = jobj.PLAN_PROVIDER.ToString();

            // The same admin rule applies here: a non-admin caller's PLAN_PROVIDER is replaced by
            // their own UNO.
            if (UNO.ToLower() != "admin") PlanProvider = UNO;

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                return QComm.ToJsonData(TB_HRSET.LoadQCSetFxp(PlanProvider));
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        [HttpPost]
        public HttpResponseMessage LoadItemTea(JObject obj)//加载个人项目设置信息的
        {

            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            string UNO = CommFun.GetDecryptString((string)jobj.UNO);
            // Flag selects which query runs. The match is exact and case-sensitive, so "itemtea"
            // falls through to the error branch.
            string FLAG = jobj.Flag;

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                if(FLAG=="ItemTea")
                {
                    // ITEM_ID is read only in this branch, so the other flags do not need it, but
                    // ItemTea requests must include it.
                    string ITEM_ID = jobj.ITEM_ID.ToString();
                    return QComm.ToJsonData(TB_HRSET.GetItemInfo_YDY_Tea(ITEM_ID));
                }
                else if(FLAG=="Matrix")
                {
                    return QComm.ToJsonData(TB_HRSET.GetTea_matrix());
                }
                else if (FLAG == "TEAItemClass")
                {
                    // The TEAItemClass and FXPItemClass branches both pass the caller's UNO; they
                    // differ only in calling the _YDY or the _YDY_Simple variant.
                    return QComm.ToJsonData(TB_ITEM_CENTER.GetClassAndItemInfo_YDY(UNO));
                }
                else if (FLAG == "FXPItemClass")
                {
                    return QComm.ToJsonData(TB_ITEM_CENTER.GetClassAndItemInfo_YDY_Simple(UNO));
                }
                else
                {
                    // An unknown or absent Flag returns an error even though the login check
                    // passed.
                    return QComm.ToJsonDataErr(0, null, "未明确的请求！");
                }

            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }

        public HttpResponseMessage LoadItemClassMatrix(JObject obj)
        {

            string strObj = JsonConvert.SerializeObject(obj);
            dynamic jobj = JsonConvert.DeserializeObject(strObj);

            string USER = jobj.User_Token;
            // Unlike the other actions, this one trims the encrypted UNO before decrypting it.
            // GetClassAndItemAndMatrix takes no user argument, so UNO serves only the login check.
            string UNO = CommFun.GetDecryptString(((string)jobj.UNO).Trim());

            if (UserSession.ISLogin(USER, UNO, "13", "0"))
            {
                return QComm.ToJsonData(TB_ITEM_CENTER.GetClassAndItemAndMatrix());
            }
            else
            {
                return QComm.ToJsonDataErr(0, null, "验证失败");
            }
        }
    }
}
