/*
 * Two POST endpoints for the lab comparison screens read fields from a JSON body, decrypt the lab
 * number from UNO and check the caller's session against it. The lab comparison list is returned
 * when the check passes, and so is the TE data for an item. Both endpoints answer with an error
 * response otherwise.
 */
using System.Data;
using System.Net.Http;
using System.Web.Http;
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {
        /// <summary>
        /// 桌面端：实验室比对数据列表
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetLabBehaviorForDeskTop(JObject obj)
        {
            string jsonParam = JsonConvert.SerializeObject(obj);
            // The body is serialized and re-parsed as dynamic so fields can be read by name, and a
            // missing field arrives as null.
            dynamic data = JsonConvert.DeserializeObject(jsonParam);
            string token = data.User_Token;
            string UNO = data.UNO;
            string group_no = data.GROUP_NO;
            string item_id = data.ITEM_ID;
            string instr_id = data.INSTR_ID;
            string rea_id = data.REA_ID;
            string iqc_type = data.IQC_TYPE;

            // The decrypted value is used for both the session check and the query, so both act on
            // the same lab.
            string LAB_NO = CommFun.GetDecryptString(UNO);
            if (UserSession.ISLogin(token, LAB_NO, "13", "0"))
                return QComm.ToJsonData(TB_YDYCompare.GetLabBehaviorForDeskTop(LAB_NO, group_no, item_id, instr_id, rea_id, iqc_type));
            // Error code 0 with no data.
            return QComm.ToJsonDataErr(0, null, "验证失败");
        }


        /// <summary>
        ///根据检验项目获取TE信息
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>

        [HttpPost]
        public HttpResponseMessage LoadTEAByItem(JObject obj)
        {
            string jsonParam = JsonConvert.SerializeObject(obj);
            dynamic data = JsonConvert.DeserializeObject(jsonParam);
            string token = data.User_Token;
            string UNO = data.UNO;
            // PROVIDER is passed as the second argument, after the item id.
            string proCode = data.PROVIDER;
            string Item_Id = data.ITEM_ID;
            string LAB_NO = CommFun.GetDecryptString(UNO);
            // This is the same session check as the list endpoint.
            if (UserSession.ISLogin(token, LAB_NO, "13", "0"))
                return QComm.ToJsonData(TB_HRSET.LoadTEAByItem(Item_Id, proCode));

            // This is the same error reply as the list endpoint when the session check fails.
            return QComm.ToJsonDataErr(0, null, "验证失败");
        }
    }
}
