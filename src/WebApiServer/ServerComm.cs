/*
 * Service-layer shortcuts: queries and commands with positional parameters, each run on a new
 * SQLDatabase, the success and failure reply envelopes, and the login check that turns the
 * encrypted UNO into a lab number.
 */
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

        /// <summary>
        /// Status "1" marks success. Fail below uses "0" with data [].
        /// </summary>
        public static string Ok(DataTable dt, string msg = "获取成功！")
        {
            return CommFun.ResponseDataJson("1", dt, msg);
        }

        /// <summary>
        /// 多个表以名称放入data：OkTables("plan", dt1, "item", dt2)
        /// </summary>
        public static string OkTables(params object[] nameAndTables)
        {
            var data = new JObject();
            // Arguments must alternate name and table. For example, ("plan", dt1, "item", dt2)
            // gives data {"plan":[…],"item":[…]}.
            for (int i = 0; i < nameAndTables.Length; i += 2)
                data[(string)nameAndTables[i]] = JArray.FromObject(nameAndTables[i + 1]);
            return CommFun.ResponseJson("1", data.ToString(Newtonsoft.Json.Formatting.None), "获取成功！");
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
            // A UNO that cannot be decrypted becomes an empty string before the session check
            // runs.
            string lab = CommFun.GetDecryptString((string)obj["UNO"]);
            // The decrypted UNO is both the lab checked against the token and the value returned
            // on success.
            return UserSession.ISLogin((string)obj["User_Token"], lab, "13", "0") ? lab : null;
        }
    }
}
