/*
 * Regression helpers. Deming gives an orthogonal fit with error ratio 1, and LeastSquares gives an
 * ordinary least-squares fit; both return {slope, intercept}. GetDemingQcRange fits the
 * patient-sample means of two labs with Deming, then maps each lab-1 QC mean through that line and
 * compares it with lab 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoZa.WebApiServer
{
    /// <summary>
    /// 回归计算
    /// </summary>
    public static class Linear
    {
        /// <summary>
        /// Deming回归（误差方差比为1），返回{斜率, 截距}
        /// </summary>
        public static double[] Deming(double[] x, double[] y)
        {
            double mx = x.Average(), my = y.Average();
            double sxx = x.Sum(v => (v - mx) * (v - mx)), syy = y.Sum(v => (v - my) * (v - my));
            double sxy = x.Select((v, i) => (v - mx) * (y[i] - my)).Sum();
            // A zero covariance leaves the slope undefined. This happens, for example, with a
            // single point, or when all x or all y values are equal.
            if (sxy == 0) throw new Exception("数据不足，无法回归！");
            // Closed form for error ratio 1. Example: points (1,1), (2,2), (3,3) give sxx = syy =
            // sxy = 2, so slope = (0 + √16)/4 = 1 and intercept = 2 − 1·2 = 0.
            double slope = (syy - sxx + Math.Sqrt((syy - sxx) * (syy - sxx) + 4 * sxy * sxy)) / (2 * sxy);
            return new[] { slope, my - slope * mx };
        }

        /// <summary>
        /// 最小二乘直线 y=a·x+b，返回{a, b}（x无变化时a为0）
        /// </summary>
        public static double[] LeastSquares(double[] x, double[] y)
        {
            double mx = x.Average(), my = y.Average(), sxx = x.Sum(v => (v - mx) * (v - mx));
            // When the slope is 0, the intercept below equals the mean of y.
            double slope = sxx == 0 ? 0 : x.Select((v, i) => (v - mx) * (y[i] - my)).Sum() / sxx;
            return new[] { slope, my - slope * mx };
        }

        /// <summary>
        /// 由两实验室病人样本结果（每个样本的重复结果）做Deming回归，并把两实验室各质控子批号的日均值放到回归线上
        /// </summary>
        public static DemingRange GetDemingQcRange(List<double[]> fromLabs, List<double[]> toLabs, List<double[]> qcMean1, List<double[]> qcMean2)
        {
            // Patient samples are paired by position, and extra entries in the longer list are
            // ignored.
            int n = Math.Min(fromLabs.Count, toLabs.Count);
            // The replicates of each sample are averaged into a single point.
            double[] x = fromLabs.Take(n).Select(v => v.Average()).ToArray();
            double[] y = toLabs.Take(n).Select(v => v.Average()).ToArray();
            double[] line = Deming(x, y);
            var range = new DemingRange { Slope = line[0], Intercept = line[1], XMin = x.Min(), XMax = x.Max() };
            range.YMin = range.Slope * range.XMin + range.Intercept;
            range.YMax = range.Slope * range.XMax + range.Intercept;
            // qcMean2 is indexed in step with qcMean1, so it needs at least as many entries. Only
            // element [0] of each array is used.
            for (int i = 0; i < qcMean1.Count; i++)
            {
                double fitted = range.Slope * qcMean1[i][0] + range.Intercept;
                // Example: a fitted value of 10.5 against a lab-2 mean of 10 gives a bias of (10.5
                // − 10)·100/10 = 5%. A lab-2 mean of 0 is reported as 0.
                range.QcPoints.Add(new[] { qcMean1[i][0], qcMean2[i][0], fitted, qcMean2[i][0] == 0 ? 0 : (fitted - qcMean2[i][0]) * 100 / qcMean2[i][0] });
            }
            return range;
        }
    }

    /// <summary>
    /// 回归线及其范围；QcPoints每点为{实验室1质控均值, 实验室2质控均值, 回归线换算值, 换算值与实验室2均值的偏倚%}
    /// </summary>
    public class DemingRange
    {
        public double Slope { get; set; }
        public double Intercept { get; set; }
        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
        /// <summary>
        /// Get-only list that GetDemingQcRange fills point by point.
        /// </summary>
        public List<double[]> QcPoints { get; } = new List<double[]>();
    }
}
