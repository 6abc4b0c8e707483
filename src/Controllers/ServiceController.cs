/*
 * Issues a token for a lab account after checking its password against the stored, encrypted one.
 * Each token stays in the ASP.NET cache for a day, so repeat requests reuse it.
 */
using GalvoZa.WebApiCom;
using System;
using System.Net.Http;
using System.Runtime.Remoting.Contexts;
using System.Web;
using System.Web.Http;

namespace GalvoZa.Controllers
{
    /// <summary>
    /// 服务类
    /// </summary>
    public class ServiceController : ApiController
    {
        /// <summary>
        /// 获取jwt的token
        /// </summary>
        /// <param name="staffId">员工编号</param>
        /// <param name="password">密码（与实验室密码相同时才发给token）</param>
        /// <returns></returns>
        public HttpResponseMessage GetToken(string staffId, string password = null)
        {
            ResultMsg result = null;
            int iStaffId = 0;
            // staffId must parse as an integer, and the decrypted password stored for that lab_no
            // must equal password; an empty field or any mismatch returns the UrlError status with
            // empty data.
            if(string.IsNullOrEmpty(staffId) || !int.TryParse(staffId, out iStaffId) || string.IsNullOrEmpty(password)
                || CommFun.GetDecryptString(CommFun.QueryValue("select password from qccenter.dbo.tb_lab_info where lab_no='" + iStaffId + "'")) != password)
            {
                result = new ResultMsg();
                result.status = (int)StatusCodeEnum.UrlError;
                result.msg = StatusCodeEnum.UrlError.GetEnumText();
                result.data = "";
                return result.toJson();
            }
            else
            {

                // Tokens are cached under the staff id as a string, so a second call within the
                // day returns the same SignToken and ExpireTime.
                Token token = (Token)HttpRuntime.Cache.Get(iStaffId.ToString());
                if (token == null)
                {
                    //创建Token
                    token = new Token();
                    token.StaffId = iStaffId;
                    token.SignToken = Guid.NewGuid();
                    token.ExpireTime = DateTime.Now.AddDays(1);

                    // The token expires at a fixed point one day after creation, with no sliding
                    // window; after it lapses, the next call creates a fresh Guid.
                    HttpRuntime.Cache.Insert(token.StaffId.ToString(), token, null, token.ExpireTime, TimeSpan.Zero);
                }

                result = new ResultMsg();
                result.status = (int)StatusCodeEnum.OK;
                result.msg = "";
                result.data = token;
                return result.toJson();
            }
        }
    }
}
