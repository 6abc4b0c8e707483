/*
 * Exposes two POST endpoints that pass the JSON body to TB_Set_Menu.GetMenu or TB_USER.GetUSER and
 * wrap the result with QComm.ToJsonData; no session check happens here.
 */
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Http;

namespace GalvoZa.Controllers
{
    /// <summary>
    /// 系统设置-菜单管理-控制器
    /// </summary>
    public class QcSysController : ApiController
    {
        /// <summary>
        /// 获取菜单信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage Menu(JObject obj)
        {
            // The whole JSON body goes unchanged to the data layer, which reads its own fields
            // from it.
            return QComm.ToJsonData(TB_Set_Menu.GetMenu(obj));
        }
        /// <summary>
        /// 查询用户
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage User(JObject obj)
        {
            return QComm.ToJsonData(TB_USER.GetUSER(obj));
        }

    }

}
