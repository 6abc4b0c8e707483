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
        public static DataTable Get_YDY_CompareLABInfo(string item, string plan) { throw new NotImplementedException(); }
        public static DataTable GetLabSystemByITEM_ID(string item, string qcDate, string plan) { throw new NotImplementedException(); }
    }
    public static partial class TB_COMPARE_QCSYSTEM
    {
    }
    public static partial class DataSummary
    {
        public static bool ValidateLab(string lab, string qcDate, string item, string instr, string rea, string lotSubNo, string group, string instrSn, string supperProvider, int day, int num, int jmdpgNum, int jmdpgCv) { throw new NotImplementedException(); }
        public static Tuple<double[], double[]> GetQcData(string lab, string date, string lot, string item, string instr, string rea, string group, string instrSn, string provider) { throw new NotImplementedException(); }
        public static Tuple<List<double[]>, List<double[]>, string, List<string>> GetSampleData(string plan, string lab, string date, string item, string instr, string rea, string provider) { throw new NotImplementedException(); }
        public static Tuple<double[], double[]> GetLineData(string lab, string date, string item, string instr, string rea, string provider) { throw new NotImplementedException(); }
        public static Tuple<double, double, double, double> MutualCalc(Tuple<double[], double[]> qc1, Tuple<List<double[]>, List<double[]>> samples1, string unit, Tuple<double[], double[]> line1, Tuple<double[], double[]> qc2, Tuple<List<double[]>, List<double[]>> samples2, Tuple<double[], double[]> line2) { throw new NotImplementedException(); }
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
