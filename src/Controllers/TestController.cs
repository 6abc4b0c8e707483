/*
 * Runs LineValidate.getValResult on a fixed five-level data set with fixed settings and returns
 * its Result over GET, giving a repeatable way to exercise the CAP line validation.
 */
using GalvoZa.WebApiCom;
using GalvoZa.WebApiServer;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Net.Http;
using System.Web.Http;

namespace GalvoZa.Controllers
{
    /// <summary>
    /// 接口类
    /// </summary>
    public class TestController : ApiController
    {

        [HttpGet]
        public IHttpActionResult CapLine()
        {

            var output = new ValClassOutput();

            var InputTable = new DataTable();
            // Columns added by name alone are string-typed, so the numbers below are stored as
            // text; value_1 to value_10 are created, though only value_1 to value_3 and value_10
            // are filled.
            for (var i = 1; i < 11; i++)
            {
                InputTable.Columns.Add($"value_{i}");
            }

            DataRow tempRow;
            // Each row is one level: three replicate results go in value_1 to value_3 and the
            // level number 1 to 5 goes in value_10, with value_4 to value_9 left empty.
            tempRow = InputTable.NewRow();
            tempRow["value_1"] = 36.3;
            tempRow["value_2"] = 37.5;
            tempRow["value_3"] = 36.3;
            tempRow["value_10"] = 1;
            InputTable.Rows.Add(tempRow);

            tempRow = InputTable.NewRow();
            tempRow["value_1"] = 292.4;
            tempRow["value_2"] = 292.2;
            tempRow["value_3"] = 299.3;
            tempRow["value_10"] = 2;
            InputTable.Rows.Add(tempRow);

            tempRow = InputTable.NewRow();
            tempRow["value_1"] = 535.8;
            tempRow["value_2"] = 518.7;
            tempRow["value_3"] = 545.7;
            tempRow["value_10"] = 3;
            InputTable.Rows.Add(tempRow);

            tempRow = InputTable.NewRow();
            tempRow["value_1"] = 762.5;
            tempRow["value_2"] = 738.4;
            tempRow["value_3"] = 756.7;
            tempRow["value_10"] = 4;
            InputTable.Rows.Add(tempRow);


            tempRow = InputTable.NewRow();
            tempRow["value_1"] = 963.3;
            tempRow["value_2"] = 981.9;
            tempRow["value_3"] = 981.4;
            tempRow["value_10"] = 5;
            InputTable.Rows.Add(tempRow);

            // Every setting is passed as a string, including the fractions given for Allow_JMD and
            // Allow_ZQD.
            var input = new ValClassInput()
            {
                Val_Data = InputTable,
                Li_Qun = "95",
                Zhi_Xin_Qu_Jian = "95",
                Tea_P = "25",
                Tea_A = "2",
                Allow_JMD = "1/2",
                Allow_ZQD = "1/3",
                Line_Kind = "CAP"
            };
            // Only output.Result reaches the client; the other members of output are not returned.
            LineValidate.getValResult(input, out output);
            return Json(new { ERROR_CODE = "1", err_msg = "success", result = output.Result });

        }
    }
}
