/*
 * Checks the linearity of a method across concentration levels. The replicate results in each
 * input row are reduced to a mean and SD, the means are fitted against the level value by least
 * squares, and each level is judged against an allowable total error. ValClassInput carries the
 * data table and the criteria as strings; getValResult parses them and writes an anonymous result
 * object into ValClassOutput.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GalvoZa.WebApiServer
{
    public class ValClassInput
    {
        /// <summary>
        /// 每行一个水平：value_1..value_9为重复测定结果，value_10为水平（相对浓度）
        /// </summary>
        public DataTable Val_Data { get; set; }
        public string Li_Qun { get; set; }
        public string Zhi_Xin_Qu_Jian { get; set; }
        public string Tea_P { get; set; }
        public string Tea_A { get; set; }
        /// <summary>
        /// Allow_JMD and Allow_ZQD are parsed by Fraction, so each may be a plain number or a ratio
        /// such as 1/3.
        /// </summary>
        public string Allow_JMD { get; set; }
        public string Allow_ZQD { get; set; }
        public string Line_Kind { get; set; }
    }

    public class ValClassOutput
    {
        public object Result { get; set; }
    }

    /// <summary>
    /// 线性验证（CAP法）
    /// </summary>
    public static class LineValidate
    {
        private static double Fraction(string s)
        {
            // For example, "1/4" gives 0.25 and "0.5" gives 0.5. Parsing uses the current culture
            // and throws on text it cannot read.
            string[] p = s.Split('/');
            return p.Length == 2 ? double.Parse(p[0]) / double.Parse(p[1]) : double.Parse(s);
        }

        /// <summary>
        /// 双侧t临界值（自由度df），置信度95%或99%
        /// </summary>
        private static double T(int df, string confidence)
        {
            double[] t95 = { 12.706, 4.303, 3.182, 2.776, 2.571, 2.447, 2.365, 2.306 }, t99 = { 63.657, 9.925, 5.841, 4.604, 4.032, 3.707, 3.499, 3.355 };
            double[] t = confidence == "99" ? t99 : t95;
            // Degrees of freedom above 8 reuse the df = 8 value. A df below 1 (one replicate)
            // returns 0, so that level's interval shrinks to the mean itself. Any confidence other
            // than "99" uses the 95% table.
            return df < 1 ? 0 : t[Math.Min(df, t.Length) - 1];
        }

        /// <summary>
        /// 各水平均值对水平做最小二乘直线；允许总误差TEa=max(Tea_P%×拟合值, Tea_A)；
        /// 精密度：SD≤Allow_JMD×TEa；正确度（线性偏离）：|均值-拟合值|≤Allow_ZQD×TEa；
        /// 另给出均值的置信区间（Zhi_Xin_Qu_Jian）
        /// </summary>
        public static void getValResult(ValClassInput input, out ValClassOutput output)
        {
            // Tea_P is a percentage, so an input of 10 becomes 0.10.
            double teaP = double.Parse(input.Tea_P) / 100, teaA = double.Parse(input.Tea_A);
            double jmd = Fraction(input.Allow_JMD), zqd = Fraction(input.Allow_ZQD);
            var levels = new List<double[]>();
            foreach (DataRow r in input.Val_Data.Rows)
            {
                var values = new List<double>();
                // Only value_1 to value_9 are replicates. Missing columns, DBNull and empty cells
                // are skipped, and a row left with no values makes Average throw.
                for (int i = 1; i < 10; i++)
                    if (input.Val_Data.Columns.Contains("value_" + i) && r["value_" + i] != DBNull.Value && r["value_" + i].ToString() != "")
                        values.Add(Convert.ToDouble(r["value_" + i]));
                double mean = values.Average();
                double sd = values.Count > 1 ? Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1)) : 0;
                // Each level is stored as {level, mean, SD, replicate count}, and the code below
                // reads these back by index.
                levels.Add(new[] { Convert.ToDouble(r["value_10"]), mean, sd, values.Count });
            }
            double[] xs = levels.Select(l => l[0]).ToArray(), ys = levels.Select(l => l[1]).ToArray(), fit = Linear.LeastSquares(xs, ys);
            double slope = fit[0], intercept = fit[1], mx = xs.Average(), my = ys.Average();
            // R below is slope·√(sxx/syy), which equals the Pearson correlation between level and
            // mean. When all means are equal, syy is 0 and R comes out as NaN.
            double sxx = xs.Sum(v => (v - mx) * (v - mx)), syy = ys.Sum(v => (v - my) * (v - my));
            var rows = levels.Select(l =>
            {
                // Worked example: a fitted value of 50 with Tea_P 10 and Tea_A 3 gives TEa =
                // max(5, 3) = 5. With Allow_JMD 1/4 the SD limit is 1.25, and with Allow_ZQD 1/2
                // the mean may lie up to 2.5 from the line.
                double fitted = slope * l[0] + intercept, tea = Math.Max(teaP * Math.Abs(fitted), teaA);
                // This is the half-width of the interval around the mean, t·SD/√n. For example, n
                // = 3 at 95% uses t = 4.303, since df = 2.
                double half = T((int)l[3] - 1, input.Zhi_Xin_Qu_Jian) * l[2] / Math.Sqrt(l[3]);
                bool jmdOk = l[2] <= jmd * tea, zqdOk = Math.Abs(l[1] - fitted) <= zqd * tea;
                return new
                {
                    Level = l[0], Mean = Math.Round(l[1], 4), SD = Math.Round(l[2], 4), CV = l[1] == 0 ? 0 : Math.Round(l[2] / l[1] * 100, 2),
                    Lower = Math.Round(l[1] - half, 4), Upper = Math.Round(l[1] + half, 4), Fitted = Math.Round(fitted, 4),
                    Deviation = Math.Round(l[1] - fitted, 4), TEa = Math.Round(tea, 4), JMD_OK = jmdOk ? "Y" : "N", ZQD_OK = zqdOk ? "Y" : "N",
                    Pass = jmdOk && zqdOk ? "Y" : "N"
                };
            }).ToList();
            // Linearity passes only when every level passes both the precision check and the
            // trueness check.
            bool linear = rows.All(r => r.Pass == "Y");
            output = new ValClassOutput
            {
                Result = new
                {
                    Line_Kind = input.Line_Kind, Slope = Math.Round(slope, 4), Intercept = Math.Round(intercept, 4),
                    R = Math.Round(slope * Math.Sqrt(sxx / syy), 6), Levels = rows, IsLinear = linear ? "Y" : "N", Conclusion = linear ? "线性通过" : "线性不通过"
                }
            };
        }
    }
}
