using System.Data;
using GalvoZa.DBUtility;
using GalvoZa.WebApiCom;
using Newtonsoft.Json.Linq;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 服务层公共：查询、应答、登录校验
    /// </summary>
    internal static class ServerComm
    {
        public static DataTable Query(string sql, params object[] args)
        {
            return new SQLDatabase().Query(sql, args);
        }

        public static int Exec(string sql, params object[] args)
        {
            return new SQLDatabase().Exec(sql, args);
        }

        public static string Ok(DataTable dt, string msg = "获取成功！")
        {
            return CommFun.ResponseDataJson("1", dt, msg);
        }

        public static string Fail(string msg)
        {
            return CommFun.ResponseDataJson("0", null, msg);
        }

        /// <summary>
        /// 读取User_Token与UNO并校验登录，通过时返回实验室编号，否则返回null
        /// </summary>
        public static string Login(JObject obj)
        {
            string lab = CommFun.GetDecryptString((string)obj["UNO"]);
            return UserSession.ISLogin((string)obj["User_Token"], lab, "13", "0") ? lab : null;
        }
    }
}
