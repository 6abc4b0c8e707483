using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GalvoZa.WebApiServer
{
    public static partial class TB_YDYCompare
    {
    }
    public static partial class TB_COMPARE_QCSYSTEM
    {
    }
    public class ReportModel { }
    public partial class PlanReport
    {
        public Task<string> GetPlanReport(JObject obj) { throw new NotImplementedException(); }
        public Task<string> GetPlanReport_2(JObject obj) { throw new NotImplementedException(); }
        public static string SavePic(JObject obj) { throw new NotImplementedException(); }
        public static Task<HttpResponseMessage> CreatePlanReportData(List<ReportModel> models) { throw new NotImplementedException(); }
    }
}

namespace GalvoZa.WebIQC
{
    public static partial class COMPARE_REPORT
    {
        public static string CreatePdf(JObject obj) { throw new NotImplementedException(); }
        public static string CreatePdf_ZJ(JObject obj) { throw new NotImplementedException(); }
        public static string CreatePdf_ZJ_New(JObject obj) { throw new NotImplementedException(); }
        public static string CreatePdf_ZJ_Three(JObject obj) { throw new NotImplementedException(); }
        public static string CreatePdf_ZJ_LJ(JObject obj) { throw new NotImplementedException(); }
        public static string CreatePdf_ZJ_LJ_New(JObject obj) { throw new NotImplementedException(); }
        public static string CreatePdf_ZJ_LJ_Three(JObject obj) { throw new NotImplementedException(); }
        public static string SavePic(JObject obj) { throw new NotImplementedException(); }
        public static string GetReportedLABInfo(JObject obj) { throw new NotImplementedException(); }
    }
}
