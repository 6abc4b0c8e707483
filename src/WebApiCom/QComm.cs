/*
 * Builds the web API's HTTP replies and checks logins. QComm wraps a JSON string, a DataSet or a
 * status and message into a 200 OK reply with UTF-8 application/json content, and gets the
 * envelope text from CommFun. UserSession checks a token against the Token cached under the user
 * id in HttpRuntime.Cache, and decides lab visibility with a plan query. ResultMsg serializes
 * itself through QComm, and StatusCodeEnumExt reads the Description text of a StatusCodeEnum
 * value.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalvoZa.WebApiCom
{
    /// <summary>
    /// 接口应答
    /// </summary>
    public static class QComm
    {
        public static HttpResponseMessage ToJsonData(string json)
        {
            // A null json becomes an empty body. Every reply built here carries HTTP 200, so
            // callers must read the status inside the JSON.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json ?? "", Encoding.UTF8, "application/json") };
        }

        /// <summary>
        /// 各表以表名放入data
        /// </summary>
        public static HttpResponseMessage ToJsonData(DataSet ds)
        {
            // Each table becomes an array stored under its TableName inside one data object.
            var data = new JObject();
            foreach (DataTable dt in ds.Tables)
                data[dt.TableName] = JArray.FromObject(dt);
            // Status and msg come from ds.ExtendedProperties and must be strings; a missing or
            // non-string status becomes "1" and a missing msg becomes empty.
            return ToJsonData(CommFun.ResponseJson(ds.ExtendedProperties["status"] as string ?? "1", data.ToString(Formatting.None), ds.ExtendedProperties["msg"] as string ?? ""));
        }

        public static HttpResponseMessage ToJsonDataErr(int status, DataTable dt, string msg)
        {
            return ToJsonData(CommFun.ResponseDataJson(status.ToString(), dt, msg));
        }

        public static HttpResponseMessage ResponseJson(int status, string data, string msg)
        {
            // JsonConvert.ToString quotes and escapes data, so data is embedded as a JSON string
            // literal and not as raw JSON; for example, abc becomes "abc".
            return ToJsonData(CommFun.ResponseJson(status.ToString(), JsonConvert.ToString(data), msg));
        }
    }

    /// <summary>
    /// 登录校验
    /// </summary>
    public static class UserSession
    {
        public static bool ISLogin(string token, string userId, string sysType, string flag)
        {
            // An empty userId is rejected without a cache lookup.
            var t = string.IsNullOrEmpty(userId) ? null : HttpRuntime.Cache.Get(userId) as Token;
            // The cached SignToken Guid, in its default hyphenated text form, must equal token
            // exactly as a case-sensitive string, and ExpireTime must still lie ahead of the local
            // clock.
            return t != null && t.SignToken.ToString() == token && t.ExpireTime > DateTime.Now;
        }

        /// <summary>
        /// 实验室本身，或其参加的计划（给出planNo时为该计划）的提供者，可以查看该实验室的数据与报告
        /// </summary>
        public static bool CanSeeLab(string uno, string labNo, string planNo)
        {
            // A lab always sees itself. Otherwise uno must be the PLAN_PROVIDE of a plan in which
            // the lab takes part. An empty planNo matches any such plan because @p2='' makes the
            // filter true, and null arguments are turned into empty strings first.
            return uno == labNo || new GalvoZa.DBUtility.SQLDatabase().Query(@"select t1.PLAN_NO from TB_COMPARE_PLAN_INFO t1,TB_COMPARE_PLAN_VS_LAB t2
where t1.PLAN_NO=t2.PLAN_NO and t1.PLAN_PROVIDE=@p0 and t2.LAB_NO=@p1 and (@p2='' or t1.PLAN_NO=@p2)", uno ?? "", labNo ?? "", planNo ?? "").Rows.Count > 0;
        }
    }

    public class Token
    {
        public int StaffId { get; set; }
        public Guid SignToken { get; set; }
        public DateTime ExpireTime { get; set; }
    }

    /// <summary>
    /// Serialized as the whole body with its lower-case property names, so it skips the CommFun
    /// envelope.
    /// </summary>
    public class ResultMsg
    {
        public int status { get; set; }
        public string msg { get; set; }
        public object data { get; set; }

        public HttpResponseMessage toJson()
        {
            return QComm.ToJsonData(JsonConvert.SerializeObject(this));
        }
    }

    public enum StatusCodeEnum
    {
        [Description("请求(或处理)成功")]
        OK = 200,
        [Description("请求参数不完整或不正确")]
        UrlError = 400
    }

    public static class StatusCodeEnumExt
    {
        public static string GetEnumText(this StatusCodeEnum value)
        {
            // Finds the enum field by the value's name and reads its DescriptionAttribute.
            var attr = (DescriptionAttribute)Attribute.GetCustomAttribute(typeof(StatusCodeEnum).GetField(value.ToString()), typeof(DescriptionAttribute));
            // A field without a Description falls back to the enum name.
            return attr == null ? value.ToString() : attr.Description;
        }
    }
}
