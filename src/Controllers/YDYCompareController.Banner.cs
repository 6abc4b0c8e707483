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
            string s1 = JsonConvert.SerializeObject(obj);
            dynamic dj1 = JsonConvert.DeserializeObject(s1);

            string u = dj1.User_Token;
            string uno = dj1.UNO;
            string p = dj1.PROVIDER;
            string id = CommFun.GetDecryptString(uno);
            string palg = dj1.Flag;

            if (UserSession.ISLogin(u, id, "13", "0"))
            {

                return QComm.ToJsonData(TB_YDYCompare.LoadBanner(p));
            }

            return QComm.ToJsonDataErr(0, null, "验证失败");
        }
    }
}
