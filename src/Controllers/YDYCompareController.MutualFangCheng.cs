/*
 * Answers a POST that compares two labs' results for one item, QC date and provider. Fields are
 * read from the request body, and UNO is decrypted into the first lab number, which the session
 * check uses before any data is loaded. For each lab it loads QC, sample and line data through
 * DataSummary, passes both sets to MutualCalc, and returns the first two of its four values as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalvoZa.WebApiServer;
using GalvoZa.WebApiCom;

namespace GalvoZa.Controllers
{
    public partial class YDYCompareController : ApiController
    {

        [HttpPost]
        public HttpResponseMessage GetFangChengZgl(JObject obj)
        {
            // Serializing and re-reading the body as dynamic lets each field be read by name into
            // a string.
            string json = JsonConvert.SerializeObject(obj);
            dynamic data = JsonConvert.DeserializeObject<dynamic>(json);
            string User_Token = data.User_Token;
            string ITEM_ID = data.ITEM_ID;
            string PLAN_NO = data.PLAN_NO;
            string INSTR_ID = data.INSTR_ID;
            string REA_ID = data.REA_ID;
            string QC_DATE = data.QC_DATE;
            string LOT_SUB_NO = data.LOT_SUB_NO;
            string GROUP_NO = data.GROUP_NO;
            string INSTR_SN = data.INSTR_SN;
            string LAB_NO_X = data.LAB_NO_X;
            string INSTR_ID_X = data.INSTR_ID_X;
            string REA_ID_X = data.REA_ID_X;
            string GROUP_NO_X = data.GROUP_NO_X;
            string INSTR_SN_X = data.INSTR_SN_X;
            string PROVIDER = data.PROVIDER;
            string UNO = data.UNO;
            // The first lab number is never sent in plain form; it comes only from decrypting UNO.
            string LAB_NO = CommFun.GetDecryptString(UNO);
            if(   UserSession.ISLogin(User_Token, LAB_NO, "13", "0"))
            {
                // A serial number may arrive as the text "null" or as a real null, and both become
                // an empty string before the QC lookup.
                if (INSTR_SN_X == "null" || INSTR_SN_X == null)
                    INSTR_SN_X = "";

                if (INSTR_SN == "null" || INSTR_SN == null)
                    INSTR_SN = "";
                try
                {
                    Tuple<double[], double[]> Lab1QC = DataSummary.GetQcData(LAB_NO, QC_DATE, LOT_SUB_NO, ITEM_ID, INSTR_ID, REA_ID, GROUP_NO, INSTR_SN, PROVIDER);

                    Tuple<List<double[]>, List<double[]>, string, List<string>> Lab1Sample = DataSummary.GetSampleData(PLAN_NO, LAB_NO, QC_DATE, ITEM_ID, INSTR_ID, REA_ID, PROVIDER);
                    Tuple<double[], double[]> Lab1Line = DataSummary.GetLineData(LAB_NO, QC_DATE, ITEM_ID, INSTR_ID, REA_ID, PROVIDER);

                    // The second lab shares the first lab's date, lot, item and provider but uses
                    // its own lab, instrument, reagent, group and serial values.
                    Tuple<double[], double[]> Lab2QC = DataSummary.GetQcData(LAB_NO_X, QC_DATE, LOT_SUB_NO, ITEM_ID, INSTR_ID_X, REA_ID_X, GROUP_NO_X, INSTR_SN_X, PROVIDER);

                    Tuple<List<double[]>, List<double[]>, string, List<string>> Lab2Sample = DataSummary.GetSampleData(PLAN_NO, LAB_NO_X, QC_DATE, ITEM_ID, INSTR_ID_X, REA_ID_X, PROVIDER);
                    Tuple<double[], double[]> Lab2Line = DataSummary.GetLineData(LAB_NO_X, QC_DATE, ITEM_ID, INSTR_ID_X, REA_ID_X, PROVIDER);

                    // Only the first lab's sample string (Item3) is passed, and each lab's sample
                    // tuple is cut down to its two lists.
                    Tuple<double, double, double, double> MutualRes = DataSummary.MutualCalc(Lab1QC, Tuple.Create(Lab1Sample.Item1, Lab1Sample.Item2), Lab1Sample.Item3, Lab1Line,
                        Lab2QC, Tuple.Create(Lab2Sample.Item1, Lab2Sample.Item2), Lab2Line);


                    // The doubles are written as quoted strings using their default ToString
                    // formatting.
                    return QComm.ToJsonData("{\"status\":\"1\",\"data\":[{\"item1\":\"" + MutualRes.Item1 + "\",\"item2\":\"" + MutualRes.Item2 + "\"}],\"msg\":\"获取成功\"}");
                }

                catch (Exception ex)
                {
                    return QComm.ToJsonData(CommFun.ResponseDataJson("0", null, ex.Message));
                }
            }    
            else
            {
                 // A failed session check returns at once, so no data is queried.
                 return QComm.ToJsonDataErr(0, null, "验证失败");
            } 
        }
    }
}
