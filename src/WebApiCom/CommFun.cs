/*
 * Shared helpers for the API: AES decryption of values sent by clients, a single-value query, MD5
 * hex hashing, and building the {status, data, msg} JSON envelope that ResponseDataJson and
 * ResponseJson return.
 */
using System;
using System.Configuration;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using GalvoZa.DBUtility;
using Newtonsoft.Json;

namespace GalvoZa.WebApiCom
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class CommFun
    {
        /// <summary>
        /// AES解密（UNO、实验室密码），解不开时返回空串
        /// </summary>
        public static string GetDecryptString(string text)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    // Key and IV are the UTF-8 bytes of the AesKey and AesIV settings. Their byte
                    // lengths must be valid for AES (16, 24 or 32 for the key, 16 for the IV),
                    // otherwise the setter throws and the catch returns an empty string.
                    aes.Key = Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["AesKey"]);
                    aes.IV = Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["AesIV"]);
                    // Input must be Base64. Bad Base64, wrong padding or the wrong key all fail
                    // here or in the decrypt call and reach the catch.
                    byte[] data = Convert.FromBase64String(text);
                    return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 查询第一行第一列的值
        /// </summary>
        public static string QueryValue(string sql)
        {
            DataTable dt = new SQLDatabase().QueryDataTable(sql);
            // Only row 0, column 0 is read. An empty result gives an empty string, and a DBNull
            // cell also converts to an empty string.
            return dt.Rows.Count > 0 ? dt.Rows[0][0].ToString() : "";
        }

        public static string DataTableToJson(DataTable dt)
        {
            return dt == null ? "[]" : JsonConvert.SerializeObject(dt);
        }

        public static string GetMd5(string text)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string ResponseDataJson(string status, DataTable dt, string msg)
        {
            return ResponseJson(status, DataTableToJson(dt), msg);
        }

        public static string ResponseJson(string status, string dataJson, string msg)
        {
            // status and msg are escaped as JSON strings, but dataJson is inserted as raw JSON
            // text, so it must already be valid JSON. A null or empty dataJson becomes [].
            return "{\"status\":" + JsonConvert.ToString(status) + ",\"data\":" + (string.IsNullOrEmpty(dataJson) ? "[]" : dataJson) + ",\"msg\":" + JsonConvert.ToString(msg ?? "") + "}";
        }
    }
}
