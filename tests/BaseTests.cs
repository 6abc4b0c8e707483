/*
 * Checks token issuing, the product sample endpoints, the lab password endpoint and Login's
 * rejections, all through the HTTP helpers in Api.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class BaseTests
    {
        [Fact]
        public void GetToken_IsCachedPerStaff_AndRejectsBadIdOrPassword()
        {
            var first = Api.GetJson("/api/Service/GetToken?staffId=102478&password=pwd478");
            Assert.Equal(200, (int)first["status"]);
            Assert.Equal(102478, (int)first["data"]["StaffId"]);
            // Api.Token asks again for the same staff and must get the same token.
            Assert.Equal((string)first["data"]["SignToken"], Api.Token("102478"));
            var bad = Api.GetJson("/api/Service/GetToken?staffId=abc");
            // The status here is a number (200 or 400), unlike the "1"/"0" strings used by the
            // comparison endpoints.
            Assert.Equal(400, (int)bad["status"]);
            Assert.Equal("请求参数不完整或不正确", (string)bad["msg"]);
            // A missing or wrong password is rejected the same way as a bad id.
            Assert.Equal(400, (int)Api.GetJson("/api/Service/GetToken?staffId=102478")["status"]);
            Assert.Equal(400, (int)Api.GetJson("/api/Service/GetToken?staffId=102478&password=pwd477")["status"]);
        }

        [Fact]
        public void Product_GetAndAddEcho()
        {
            Assert.Equal("哇哈哈", (string)Api.GetJson("/api/Product/GetProduct?id=1")["data"]["Name"]);
            var added = Api.Post("/api/Product/AddProudct", new { Id = 7, Name = "矿泉水", Count = 2, Price = 1.5 });
            Assert.Equal("矿泉水", (string)added["data"]["Name"]);
            Assert.Equal(1.5, (double)added["data"]["Price"]);
        }

        [Fact]
        public void YDYLabPwd_AnswersMd5OfDecryptedPassword_ToTheLabOnly()
        {
            var res = Api.GetJson("/api/YDYCompare/YDYLabPwd?LAB_NO=102478&User_Token=" + Api.Token("102478"));
            Assert.Equal("1", (string)res["status"]);
            Assert.Equal("53859da9a24885615ae7837893ceebe7", (string)res["data"]); // md5("pwd478")
            // The same LAB_NO sent with another lab's token is refused.
            Assert.Equal("验证失败", (string)Api.GetJson("/api/YDYCompare/YDYLabPwd?LAB_NO=102478&User_Token=" + Api.Token())["msg"]);
        }

        [Fact]
        public void Login_RejectsWrongTokenAndUndecryptableUno()
        {
            Assert.Equal("验证失败", (string)Api.Post("/api/PlanManage/LoadPlanInfo", new { User_Token = "wrong" })["msg"]);
            // A UNO that cannot be decrypted fails Login even with a valid token.
            var res = Api.Post("/api/PlanManage/LoadPlanInfo", new { UNO = "not-a-uno" });
            Assert.Equal("0", (string)res["status"]);
            Assert.Equal("验证失败", (string)res["msg"]);
            // An empty body gets the default token and UNO from Api.Post, and these pass Login.
            Assert.Equal("1", (string)Api.Post("/api/YDYCompare/GetPlanProvider", new { })["status"]);
        }
    }
}
