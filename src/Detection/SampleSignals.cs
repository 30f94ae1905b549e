/*
 * Generates deterministic demo waveforms from formulas of time t: each signal is a baseline plus a
 * slow sine plus scaled Nz ripple, with scripted events from t 44 onward.
 */
using System;

namespace FenvoNo.Detection
{
    /// <summary>
    /// 仿真波形库：以解析信号生成压力、温度、液位与流量的演示数据。
    /// </summary>
    public static class SampleSignals
    {
        /// <summary>
        /// Sum of three sines with amplitudes 0.5, 0.3 and 0.2, so it stays within ±1; k shifts the
        /// phases so each signal gets a different ripple.
        /// </summary>
        private static double Nz(double t, double k)
        {
            return Math.Sin(t * 12.9898 + k) * 0.5
                 + Math.Sin(t * 78.233 + k * 2.1) * 0.30
                 + Math.Sin(t * 37.719 + k * 3.7) * 0.20;
        }

        public static double Pressure(double t)
        {
            double p = 1820 + 55 * Math.Sin(t / 3.1) + 12 * Nz(t, 1);
            // An exponential dip that decays after t 44; at t 48 it subtracts 160·e^-1 ≈ 59.
            if (t > 44) p -= 160 * Math.Exp(-(t - 44) / 4.0);
            return p;
        }

        public static double Temperature(double t)
        {
            double T = 284 + 7 * Math.Sin(t / 5.3) + 1.4 * Nz(t, 2);
            // A half-sine bump peaking at +27 when t is 48.75, back to zero at 52.
            if (t > 45.5 && t < 52) T += 27 * Math.Sin(Math.PI * (t - 45.5) / 6.5);
            return T;
        }

        public static double Level(double t)
        {
            if (t >= 55 && t <= 56.5) return double.NaN;   // 传感器空洞 → 对齐后呈断点
            return 56 + 9 * Math.Sin(t / 2.4) + 1.1 * Nz(t, 3);
        }

        public static double Flow(double t)
        {
            double f = t < 44 ? 42.2 : 36.4 + 1.8 * (1 - Math.Exp(-(t - 44) / 5.0));
            return f + 0.55 * Nz(t, 4);
        }
    }
}
