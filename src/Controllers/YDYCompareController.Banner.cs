/*
 * Exposes a POST endpoint that reads a token, an encrypted user number and a provider from the
 * posted JSON, checks the session, and returns banner data for that provider or an error response.
 */
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;

namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {
        //获取列表数据
        [HttpPost]
        public HttpResponseMessage LoadBanner(JObject obj)
        {
            string jsonstr = JsonConvert.SerializeObject(obj);
            dynamic json = JsonConvert.DeserializeObject(jsonstr);

            string User_Token = json.User_Token;
            string UNO = json.UNO;
            string PROVIDER = json.PROVIDER;
            // The decrypted UNO serves as the lab number for the login check.
            string LAB_NO = CommFun.GetDecryptString(UNO);

            if (UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
            {

                return QComm.ToJsonData(TB_YDYCompare.LoadBanner(PROVIDER));
            }

            // Reached whenever the session check fails; no banner data is loaded.
            return QComm.ToJsonDataErr(0, null, "验证失败");
        }
    }
}
