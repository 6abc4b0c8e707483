/*
 * Covers the settings endpoints: lab QC rules and analysis-batch (FXP) settings, TEa records,
 * item/matrix/class lookups, and the system menu and user search. Writes are made as a lab and
 * read back through the matching load calls. The TEa test removes the record it saves.
 */
using System.Linq;
using Xunit;

namespace GalvoZa.Tests
{
    public class SettingTests
    {
        [Fact]
        public void IqcSettings_SaveAndLoad()
        {
            // One SaveSet call stores the IQC rule list and the FXP list separately. Each list is
            // a JSON array sent as a string.
            var saved = Api.Post("/api/QcSet/SaveSet", new { ParentType = "IQC", ItemInfo = "[{\"HR_TYPE\":\"IQC_QCTIMES_DAY\",\"HR_VALUE\":\"3\"}]", ItemInfoFxp = "[{\"HR_TYPE\":\"FXP_NUM\",\"HR_VALUE\":\"4\"}]" }, Api.Uno479, "102479");
            Assert.Equal("保存成功！", (string)saved["msg"]);
            // 非管理员只能读本实验室的设置，PLAN_PROVIDER被忽略
            var set = Api.Post("/api/QcSet/LoadHrSet", new { ParentType = "IQC", PLAN_PROVIDER = "102477" }, Api.Uno479, "102479")["data"];
            Assert.Equal("3", (string)Assert.Single(set)["HR_VALUE"]);
            // Two rows come back for 102479 after the save above.
            Assert.Equal(2, Api.Post("/api/QcSet/LoadHRSetInfo", new { }, Api.Uno479, "102479")["data"].Count());
            Assert.Equal("FXP_NUM", (string)Assert.Single(Api.Post("/api/QcSet/LoadQCSetFxp", new { PLAN_PROVIDER = "" }, Api.Uno479, "102479")["data"])["HR_TYPE"]);
            // A bad User_Token in the body yields 验证失败 before anything is saved.
            Assert.Equal("验证失败", (string)Api.Post("/api/QcSet/SaveSet", new { User_Token = "x", ParentType = "IQC" })["msg"]);
        }

        [Fact]
        public void Tea_SaveListFindRemove()
        {
            var saved = Api.Post("/api/QcSet/SaveTea", new { ItemInfo = "{\"ITEM_ID\":\"2001\",\"TEA_VALUE\":\"12\",\"TEA_UNIT\":\"%\",\"MATRIX_ID\":\"M01\"}", PLAN_PROVIDER = "" }, Api.Uno478, "102478");
            string id = (string)saved["data"][0]["TEA_ID"];
            // Saving with another lab's TEA_ID is answered as a missing record, so 102479 cannot
            // change 102478's TEa.
            Assert.Equal("TEa不存在！", (string)Api.Post("/api/QcSet/SaveTea", new { ItemInfo = "{\"TEA_ID\":\"" + id + "\",\"ITEM_ID\":\"2001\",\"TEA_VALUE\":\"50\"}", PLAN_PROVIDER = "" }, Api.Uno479, "102479")["msg"]);
            // LoadUserTea returns the matrix name with each row, with M01 shown as 血清.
            Assert.Contains(Api.Post("/api/QcSet/LoadUserTea", new { }, Api.Uno478, "102478")["data"], t => (string)t["TEA_ID"] == id && (string)t["MATRIX_NAME"] == "血清");
            Assert.Equal("12", (string)Assert.Single(Api.Post("/api/YDYCompare/LoadTEAByItem", new { ITEM_ID = "2001", PROVIDER = "102478" }, Api.Uno478, "102478")["data"])["TEA_VALUE"]);
            // RowIndex is echoed back unchanged: 3 in, 3 out.
            var removed = Api.Post("/api/QcSet/RemoveTea", new { TEA_ID = id, ITEM_ID = "2001", RowIndex = "3" }, Api.Uno478, "102478");
            Assert.Equal("3", (string)removed["data"][0]["RowIndex"]);
            // After removal, the per-item lookup for 2001 comes back empty.
            Assert.Empty(Api.Post("/api/YDYCompare/LoadTEAByItem", new { ITEM_ID = "2001", PROVIDER = "102478" }, Api.Uno478, "102478")["data"]);
        }

        [Fact]
        public void ItemLists_ByFlag()
        {
            // Flag picks which list LoadItemTea returns. ItemTea together with ITEM_ID gives that
            // item's class name.
            Assert.Equal("生化", (string)Api.Post("/api/QcSet/LoadItemTea", new { Flag = "ItemTea", ITEM_ID = "1001" })["data"][0]["CLASS_NAME"]);
            Assert.Equal(2, Api.Post("/api/QcSet/LoadItemTea", new { Flag = "Matrix" })["data"].Count());
            Assert.Equal(3, Api.Post("/api/QcSet/LoadItemTea", new { Flag = "TEAItemClass" })["data"].Count());
            Assert.Equal(3, Api.Post("/api/QcSet/LoadItemTea", new { Flag = "FXPItemClass" })["data"].Count());
            // An unknown Flag is answered by message rather than an empty list.
            Assert.Equal("未明确的请求！", (string)Api.Post("/api/QcSet/LoadItemTea", new { Flag = "X" })["msg"]);
            // One call returns classes, items and matrices under the class, item and matrix keys.
            var all = Api.Post("/api/QcSet/LoadItemClassMatrix", new { })["data"];
            Assert.Equal(2, all["class"].Count());
            Assert.Equal(3, all["item"].Count());
            Assert.Equal(2, all["matrix"].Count());
        }

        [Fact]
        public void System_MenuTreeAndUsers()
        {
            // Top-level menu entries carry their sub-entries under children.
            var menu = Api.Post("/api/QcSys/Menu", new { })["data"];
            Assert.Equal(2, menu.Count());
            Assert.Equal("计划管理", (string)menu[0]["children"][0]["MENU_NAME"]);
            // keyword matches part of the lab name.
            Assert.Equal("示例第二实验室", (string)Assert.Single(Api.Post("/api/QcSys/User", new { keyword = "第二" })["data"])["LAB_NAME"]);
            Assert.Equal("验证失败", (string)Api.Post("/api/QcSys/Menu", new { User_Token = "x" })["msg"]);
        }
    }
}
