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
            string json = JsonConvert.SerializeObject(obj);
            dynamic data = JsonConvert.DeserializeObject<dynamic>(json);
            string Token = data.User_Token;
            string FACTORY_ID = data.PROVIDER;
            string ITEM1 = data.ITEM_ID;
            string ITEM2 = data.PLAN_NO;
            string LABNO1 = data.INSTR_ID;
            string LABNO2 = data.REA_ID;
            string FIRST_DATE = data.QC_DATE;
            string LOT = data.LOT_SUB_NO;
            string GROUP_NO = data.GROUP_NO;
            string SN1 = data.INSTR_SN;
            string LABNO1_X = data.LAB_NO_X;
            string ITEM1_X = data.INSTR_ID_X;
            string LABNO2_X = data.REA_ID_X;
            string ITEM2_X = data.GROUP_NO_X;
            string SN1_X = data.INSTR_SN_X;
            string FACTORY_ID_X = data.PROVIDER;
            string LOT_X = data.UNO;
            string ItemEn = GalvoZa.WebApiCom.CommFun.GetDecryptString(LOT_X);
            if(   GalvoZa.WebApiCom.UserSession.ISLogin(Token, ItemEn, "13", "0"))
            {
                if (SN1_X == "null" || SN1_X == null)
                    SN1_X = "";

                if (SN1 == "null" || SN1 == null)
                    SN1 = "";
                try
                {
                    string FIRST_DATE_1 = FIRST_DATE;
                    Tuple<double[], double[]> Item1QC = WebApiServer.DataSummary.GetQcData(ItemEn, FIRST_DATE_1, LOT, ITEM1, LABNO1, LABNO2, GROUP_NO, SN1, FACTORY_ID_X);

                    Tuple<List<double[]>, List<double[]>, string, List<string>> Item1Sample = WebApiServer.DataSummary.GetSampleData(ITEM2, ItemEn, FIRST_DATE_1, ITEM1, LABNO1, LABNO2, FACTORY_ID_X);
                    Tuple<double[], double[]> Item1Line = WebApiServer.DataSummary.GetLineData(ItemEn, FIRST_DATE_1, ITEM1, LABNO1, LABNO2, FACTORY_ID_X);

                    Tuple<double[], double[]> Item2QC = WebApiServer.DataSummary.GetQcData(LABNO1_X, FIRST_DATE, LOT, ITEM1, ITEM1_X, LABNO2_X, ITEM2_X, SN1_X, FACTORY_ID_X);

                    Tuple<List<double[]>, List<double[]>, string, List<string>> Item2Sample = WebApiServer.DataSummary.GetSampleData(ITEM2, LABNO1_X, FIRST_DATE, ITEM1, ITEM1_X, LABNO2_X, FACTORY_ID_X);
                    Tuple<double[], double[]> Item2Line = WebApiServer.DataSummary.GetLineData(LABNO1_X, FIRST_DATE, ITEM1, ITEM1_X, LABNO2_X, FACTORY_ID_X);

                    Tuple<double, double, double, double> MutualRes = WebApiServer.DataSummary.MutualCalc(Item1QC, Tuple.Create(Item1Sample.Item1, Item1Sample.Item2), Item1Sample.Item3, Item1Line,
                        Item2QC, Tuple.Create(Item2Sample.Item1, Item2Sample.Item2), Item2Line);


                    return GalvoZa.WebApiCom.QComm.ToJsonData("{\"status\":\"1\",\"data\":[{\"item1\":\"" + MutualRes.Item1 + "\",\"item2\":\"" + MutualRes.Item2 + "\"}],\"msg\":\"获取成功\"}");
                }

                catch (Exception ex)
                {
                    return GalvoZa.WebApiCom.QComm.ToJsonData(GalvoZa.WebApiCom.CommFun.ResponseDataJson("0", null, ex.Message));
                }
            }    
            else
            {
                 return GalvoZa.WebApiCom.QComm.ToJsonDataErr(0, (DataTable)null, "验证失败");
            } 
        }
    }
}
