/*
 * Helpers that call a running server over HTTP, taking the base address from TEST_BASE or a local
 * default and sharing one client. Post adds a fresh token and a UNO for a sample lab unless the
 * body already has them, then parses the JSON reply. The assembly attribute runs test collections
 * one after another, since the tests share server data.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalvoZa.Tests
{
    /// <summary>
    /// 通过HTTP调用已启动的程序
    /// </summary>
    public static class Api
    {
        public static readonly string Base = Environment.GetEnvironmentVariable("TEST_BASE") ?? "http://127.0.0.1:8080";
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        // 示例实验室的UNO（实验室编号的AES密文）
        public const string Uno477 = "nhe1FRApBOOqo8To8Ymctg==", Uno478 = "tlZeE1V4XpvkuRE7yr+51Q==", Uno479 = "vDIRtBY6q5frfhc+LI89rg==";

        public static string Get(string path) => Http.GetStringAsync(Base + path).Result;

        public static JObject GetJson(string path) => JObject.Parse(Get(path));

        // 示例实验室的密码为 pwd + 编号后三位
        public static string Token(string lab = "102477") => (string)GetJson("/api/Service/GetToken?staffId=" + lab + "&password=pwd" + lab.Substring(3))["data"]["SignToken"];

        /// <summary>
        /// 带登录信息的POST
        /// </summary>
        public static JObject Post(string path, object body, string uno = Uno477, string lab = "102477")
        {
            var o = JObject.FromObject(body);
            // These are filled only when absent, so tests can send a wrong token on purpose.
            if (o["User_Token"] == null) o["User_Token"] = Token(lab);
            if (o["UNO"] == null) o["UNO"] = uno;
            // PostAsync does not throw on error statuses, so the body is parsed whatever the
            // status.
            var res = Http.PostAsync(Base + path, new StringContent(o.ToString(), Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(res.Content.ReadAsStringAsync().Result);
        }
    }
}
