/*
 * Reads and writes settings, TEa limits, item lists, the menu and users. Each method runs SQL
 * through ServerComm's Query or Exec and wraps the outcome in reply text from Ok, OkTables or
 * Fail. TB_HRSET keeps setting rows keyed by parent type and plan provider, flagged IS_FXP N or Y,
 * and TEa rows per item and provider. TB_ITEM_CENTER lists classes and items, TB_Set_Menu builds a
 * two-level menu tree, and TB_USER searches users; the last two first require Login to return a
 * value.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using static GalvoZa.WebApiServer.ServerComm;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 设置：质控规则等（按上级类型与计划提供者）、TEa
    /// </summary>
    public static class TB_HRSET
    {
        /// <summary>
        /// 某类型的设置值（hr_type, HR_VALUE），不含分析批(FXP)设置
        /// </summary>
        public static DataTable GetValue(string parentType, string provider)
        {
            // HR_TYPE is aliased to lower-case hr_type. Null arguments become empty strings, which
            // match only rows stored with empty keys.
            return Query("select HR_TYPE as hr_type,HR_VALUE from TB_HRSET where PARENT_TYPE=@p0 and PLAN_PROVIDER=@p1 and IS_FXP='N'", parentType ?? "", provider ?? "");
        }

        public static string LoadTEAByItem(string item, string provider)
        {
            // Returns every TEa column of the item for that provider.
            return Ok(Query("select * from TB_TEA where ITEM_ID=@p0 and PLAN_PROVIDER=@p1", item ?? "", provider ?? ""));
        }

        /// <summary>
        /// 保存某类型的设置：ItemInfo与ItemInfoFxp均为[{HR_TYPE,HR_VALUE}]，后者记为分析批(FXP)设置
        /// </summary>
        public static string SaveSet(string parentType, string itemInfo, string itemInfoFxp, string uno)
        {
            // Without a parent type, nothing is written.
            if (string.IsNullOrEmpty(parentType)) return Fail("未指定设置类型！");
            // Removes both the N and the Y rows of this type for uno before either list is
            // inserted, so an empty list clears that kind.
            Exec("delete from TB_HRSET where PARENT_TYPE=@p0 and PLAN_PROVIDER=@p1", parentType, uno);
            // The plain list is stored as N and the FXP list as Y.
            foreach (var set in new[] { Tuple.Create(itemInfo, "N"), Tuple.Create(itemInfoFxp, "Y") })
                foreach (JToken r in JArray.Parse(string.IsNullOrEmpty(set.Item1) ? "[]" : set.Item1))
                    Exec("insert into TB_HRSET(PARENT_TYPE,HR_TYPE,HR_VALUE,PLAN_PROVIDER,IS_FXP) values(@p0,@p1,@p2,@p3,@p4)",
                        parentType, (string)r["HR_TYPE"], (string)r["HR_VALUE"], uno, set.Item2);
            return Ok(null, "保存成功！");
        }

        public static string LoadHRSetAllInfo(string uno)
        {
            // Lists every setting of the provider, both N and Y, sorted by type.
            return Ok(Query("select * from TB_HRSET where PLAN_PROVIDER=@p0 order by PARENT_TYPE,HR_TYPE", uno));
        }

        public static string LoadHRSetInfo(string parentType, string planProvider)
        {
            // Uses the same filter as GetValue but returns all columns, sorted by HR_TYPE.
            return Ok(Query("select * from TB_HRSET where PARENT_TYPE=@p0 and PLAN_PROVIDER=@p1 and IS_FXP='N' order by HR_TYPE", parentType ?? "", planProvider ?? ""));
        }

        /// <summary>
        /// 保存TEa：ItemInfo为{TEA_ID,ITEM_ID,TEA_VALUE,TEA_UNIT,MATRIX_ID}，无TEA_ID时新增
        /// </summary>
        public static string SaveTea(string model, string planProvider)
        {
            JObject m = JObject.Parse(model);
            if (string.IsNullOrEmpty((string)m["ITEM_ID"])) return Fail("未指定项目！");
            // A blank TEA_ID gets a new Guid written as 32 hex digits with no hyphens.
            string id = string.IsNullOrEmpty((string)m["TEA_ID"]) ? Guid.NewGuid().ToString("N") : (string)m["TEA_ID"];
            // Refuses an id already held by another provider, so a provider can overwrite only its
            // own rows.
            if (Query("select TEA_ID from TB_TEA where TEA_ID=@p0 and PLAN_PROVIDER<>@p1", id, planProvider).Rows.Count > 0) return Fail("TEa不存在！");
            // The delete and insert in one batch replace the row by id. JSON fields that are
            // missing are inserted as null.
            Exec("delete from TB_TEA where TEA_ID=@p0; insert into TB_TEA(TEA_ID,ITEM_ID,TEA_VALUE,TEA_UNIT,MATRIX_ID,PLAN_PROVIDER) values(@p0,@p1,@p2,@p3,@p4,@p5)",
                id, (string)m["ITEM_ID"], (string)m["TEA_VALUE"], (string)m["TEA_UNIT"], (string)m["MATRIX_ID"], planProvider);
            // Returns the saved row, including a newly generated id.
            return Ok(Query("select * from TB_TEA where TEA_ID=@p0", id), "保存成功！");
        }

        /// <summary>
        /// 删除TEa，返回前端的行号
        /// </summary>
        public static string RemoveTea(string teaId, string item, string rowIndex, string uno)
        {
            // Exec's return is used as the count of deleted rows. Zero means no row with this id
            // belongs to uno.
            if (Exec("delete from TB_TEA where TEA_ID=@p0 and PLAN_PROVIDER=@p1", teaId ?? "", uno) == 0) return Fail("TEa不存在！");
            var dt = new DataTable();
            // rowIndex is sent back in a one-row table so the client can drop that row.
            dt.Columns.Add("RowIndex");
            dt.Rows.Add(rowIndex);
            return Ok(dt, "删除成功！");
        }

        public static string LoadUserTea(string uno)
        {
            // The inner join hides TEa rows whose item is missing from TB_ITEM_CENTER, while the
            // left join keeps rows that have no matrix.
            return Ok(Query(@"select t1.*,t2.ITEM_CNAME,t2.ITEM_UNIT,t3.MATRIX_NAME from TB_TEA t1 join qccenter.dbo.TB_ITEM_CENTER t2 on t1.ITEM_ID=t2.ITEM_ID
left join qccenter.dbo.TB_MATRIX t3 on t3.MATRIX_ID=t1.MATRIX_ID where t1.PLAN_PROVIDER=@p0 order by t1.ITEM_ID", uno));
        }

        public static string LoadQCSetFxp(string planProvider)
        {
            // Returns only the FXP (Y) settings of the provider.
            return Ok(Query("select * from TB_HRSET where PLAN_PROVIDER=@p0 and IS_FXP='Y' order by PARENT_TYPE,HR_TYPE", planProvider ?? ""));
        }

        public static string GetItemInfo_YDY_Tea(string item)
        {
            return Ok(Query(@"select t1.*,t2.CLASS_NAME from qccenter.dbo.TB_ITEM_CENTER t1 left join qccenter.dbo.TB_ITEM_CLASS t2 on t1.CLASS_ID=t2.CLASS_ID where t1.ITEM_ID=@p0", item ?? ""));
        }

        public static string GetTea_matrix()
        {
            return Ok(Query("select * from qccenter.dbo.TB_MATRIX order by MATRIX_ID"));
        }
    }

    /// <summary>
    /// 项目分类与项目
    /// </summary>
    public static class TB_ITEM_CENTER
    {
        /// <summary>
        /// The shared query joins classes to items, so items without a known class are left out.
        /// </summary>
        private const string ClassItemSql = @"select t1.CLASS_ID,t1.CLASS_NAME,t2.ITEM_ID,t2.ITEM_ECODE,t2.ITEM_CNAME,t2.ITEM_UNIT from qccenter.dbo.TB_ITEM_CLASS t1,qccenter.dbo.TB_ITEM_CENTER t2 where t1.CLASS_ID=t2.CLASS_ID";

        /// <summary>
        /// 分类与项目，带本实验室已设置的TEa
        /// </summary>
        public static string GetClassAndItemInfo_YDY(string uno)
        {
            // TB_TEA is left-joined by item and provider, so an item with several TEa rows appears
            // once per TEa, and one with none appears with null TEa columns.
            return Ok(Query("select t.*,te.TEA_ID,te.TEA_VALUE,te.TEA_UNIT from (" + ClassItemSql + ") t left join TB_TEA te on te.ITEM_ID=t.ITEM_ID and te.PLAN_PROVIDER=@p0 order by t.CLASS_ID,t.ITEM_ID", uno));
        }

        public static string GetClassAndItemInfo_YDY_Simple(string uno)
        {
            return Ok(Query(ClassItemSql + " order by t1.CLASS_ID,t2.ITEM_ID"));
        }

        public static string GetClassAndItemAndMatrix()
        {
            // Returns three tables in one reply, named class, item and matrix.
            return OkTables("class", Query("select * from qccenter.dbo.TB_ITEM_CLASS order by CLASS_ID"),
                "item", Query("select * from qccenter.dbo.TB_ITEM_CENTER order by ITEM_ID"),
                "matrix", Query("select * from qccenter.dbo.TB_MATRIX order by MATRIX_ID"));
        }
    }

    /// <summary>
    /// 系统设置-菜单
    /// </summary>
    public static class TB_Set_Menu
    {
        /// <summary>
        /// 菜单树：一级菜单及其children
        /// </summary>
        public static string GetMenu(JObject obj)
        {
            // Without a valid login no menu is read.
            if (Login(obj) == null) return Fail("验证失败");
            DataTable dt = Query("select * from TB_SET_MENU order by SORT_NO,MENU_ID");
            var tree = new JArray();
            // Top-level entries have PARENT_ID '0'. Only one level of children is built under
            // them, so deeper entries never appear.
            foreach (DataRow top in dt.Select("PARENT_ID='0'", "SORT_NO"))
            {
                var node = JObject.FromObject(new { MENU_ID = top["MENU_ID"], MENU_NAME = top["MENU_NAME"], MENU_URL = top["MENU_URL"] });
                var children = new JArray();
                // Children are matched by PARENT_ID equal to the parent's MENU_ID, sorted by
                // SORT_NO.
                foreach (DataRow c in dt.Select("PARENT_ID='" + top["MENU_ID"] + "'", "SORT_NO"))
                    children.Add(JObject.FromObject(new { MENU_ID = c["MENU_ID"], MENU_NAME = c["MENU_NAME"], MENU_URL = c["MENU_URL"] }));
                node["children"] = children;
                tree.Add(node);
            }
            // The tree array is sent as the data text with status "1".
            return GalvoZa.WebApiCom.CommFun.ResponseJson("1", tree.ToString(Newtonsoft.Json.Formatting.None), "获取成功！");
        }
    }

    /// <summary>
    /// 系统设置-用户
    /// </summary>
    public static class TB_USER
    {
        public static string GetUSER(JObject obj)
        {
            if (Login(obj) == null) return Fail("验证失败");
            // A missing keyword becomes empty.
            string keyword = (string)obj["keyword"] ?? "";
            // An empty keyword lists all users through @p0=''. Otherwise LOGINNAME or USER_NAME
            // must contain the keyword, and any LIKE wildcards in it keep their meaning.
            return Ok(Query(@"select t1.LOGINNAME,t1.USER_NAME,t1.LAB_NO,t1.ROLE,t2.LAB_NAME from TB_USER t1 left join qccenter.dbo.tb_lab_info t2 on t1.LAB_NO=t2.LAB_NO
where @p0='' or t1.LOGINNAME like @p1 or t1.USER_NAME like @p1 order by t1.LOGINNAME", keyword, "%" + keyword + "%"));
        }
    }
}
