/*
 * Serves the report-check endpoints of this partial controller: a POST returning check records, a
 * GET streaming a report file, and a POST passing its body straight to TB_COMPARE_QCSYSTEM. The
 * first two decrypt the caller's UNO and go on only if UserSession.ISLogin accepts it with the
 * token and the arguments "13", "0". A failed check gives an error JSON or 204 No Content.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalvoZa.WebApiCom;
 
 
using GalvoZa.WebApiServer;

namespace GalvoZa.Controllers
{
    /// <summary>
    /// YDY核对报告接口
    /// </summary>
    public partial class YDYCompareController : ApiController
    {
        #region 以下是核对报告部分接口
        /// <summary>
        /// 获取核对记录 
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetLabSystem2024(JObject obj)
        {
            // Re-parses the JObject as dynamic so that fields can be read by property name.
            string jStr = JsonConvert.SerializeObject(obj);
            dynamic jo = JsonConvert.DeserializeObject<dynamic>(jStr);

            string provider = jo.PROVIDER;
            string User_Token = jo.User_Token;
            // UNO arrives encrypted; the decrypted value is the session key passed to ISLogin.
            string uno = CommFun.GetDecryptString((string)jo.UNO);

            //判断是否登录超时
            if (UserSession.ISLogin(User_Token, uno, "13", "0"))
            {
                return QComm.ToJsonData(TB_YDYCompare.GetLabSystem2024(uno, provider));
            }
            return QComm.ToJsonDataErr(0, null, "验证失败");
        }

        //获取PDF文件
        [HttpGet]
        public HttpResponseMessage DownLoadPdf_Simple(string User_Token, string UNO, string filename, string LAB_NO)
        {
            try
            {
                string uno = CommFun.GetDecryptString(UNO);

                //判断是否登录超时
                if (UserSession.ISLogin(User_Token, uno, "13", "0"))
                {
                    if (LAB_NO == null || LAB_NO == "null" || LAB_NO == "") LAB_NO = uno;

                    //文件须为 Data/Report/<实验室>/ 下的文件，且只有实验室本身或计划提供者可以下载
                    string root = Path.GetFullPath(HttpContext.Current.Server.MapPath("../../Data/Report/"));
                    // With filename "A01/r.pdf", fn is root\A01\r.pdf and lab is "A01", so the
                    // check below passes. "A01/x/r.pdf" or "../r.pdf" rebuilds to a different path
                    // and returns 204.
                    string fn = Path.GetFullPath(Path.Combine(root, filename));
                    string lab = Path.GetFileName(Path.GetDirectoryName(fn));
                    if (fn != Path.Combine(root, lab, Path.GetFileName(fn)) || !UserSession.CanSeeLab(uno, lab, ""))
                        return new HttpResponseMessage(HttpStatusCode.NoContent);

                    // The stream passes to StreamContent, which closes it when the response is
                    // disposed.
                    FileStream fileStream = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.Read);

                    HttpResponseMessage resultMsg = new HttpResponseMessage(HttpStatusCode.OK);
                    resultMsg.Content = new StreamContent(fileStream);
                    resultMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    resultMsg.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = filename
                    };
                    return resultMsg;
                }
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            catch (Exception)
            {
                // Any exception, such as a missing file, also gives 204, so callers cannot tell
                // failures apart.
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
        }

        [HttpPost]
        public async Task<HttpResponseMessage> GetFangCheng202506(JObject obj)
        {
            // The body goes through unchanged, and the result is wrapped as JSON.
            var response = TB_COMPARE_QCSYSTEM.GetFangCheng202506(obj);
            return QComm.ToJsonData(response);
        }
        #endregion
    }
}
