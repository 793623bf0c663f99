using System;
using static dmslib.WellParameters;

namespace dmslib
{
    /// <summary>
    /// Well-service hydraulics in the calculation units of BottomHoleSettings.Units:
    /// flow rate m³/min, diameter and depth m, density kg/m³, proppant concentration kg per m³ of clean fluid,
    /// specific gravity kg/l, pressure bar, pressure loss bar/m, K' Pa·sⁿ, viscosity cP
    /// </summary>
    public static class WellboreCalc
    {
        public const double GRAVITY = 9.80665;
        const double PA_PER_BAR = 100000;
        /// <summary>Discharge coefficient of a perforation</summary>
        public const double PERFORATION_DISCHARGE_COEFFICIENT = 0.6;
        /// <summary>Maximum packing fraction of proppant (Krieger-Dougherty, Maron-Pierce)</summary>
        public const double MAX_PACKING_FRACTION = 0.64;

        /// <summary>
        /// Flow area: inside the tubular (drill string, tubing), or, pumping down the casing past a wireline
        /// string, the annulus between the casing and the string
        /// </summary>
        public static double FlowArea_m2(WellTubularDataPoint tubular, WellboreData.PumpingMode pumpingMode)
        {
            if (pumpingMode == WellboreData.PumpingMode.Wireline && tubular.casingInnerDiameter > 0)
                return Math.PI / 4 * (Math.Pow(tubular.casingInnerDiameter, 2) - Math.Pow(tubular.outerDiameter, 2));
            return Math.PI / 4 * Math.Pow(tubular.innerDiameter, 2);
        }

        /// <summary>
        /// Hydraulic diameter of the flow path: the inner diameter, or casing ID - string OD for the annulus
        /// </summary>
        public static double HydraulicDiameter_m(WellTubularDataPoint tubular, WellboreData.PumpingMode pumpingMode)
        {
            if (pumpingMode == WellboreData.PumpingMode.Wireline && tubular.casingInnerDiameter > 0)
                return tubular.casingInnerDiameter - tubular.outerDiameter;
            return tubular.innerDiameter;
        }

        /// <summary>
        /// Mean velocity v = Q / A
        /// </summary>
        public static double Velocity_m_s(double flowRate, WellTubularDataPoint tubular, WellboreData.PumpingMode pumpingMode)
        {
            double area = FlowArea_m2(tubular, pumpingMode);
            if (area <= 0) return 0;
            return flowRate / 60 / area;
        }

        /// <summary>
        /// Wall shear rate of a power-law fluid in a pipe (Rabinowitsch-Mooney): γw = (3n'+1)/(4n') · 8v/D
        /// </summary>
        public static double ShearRate_1_s(double flowRate, double np, WellTubularDataPoint tubular, WellboreData.PumpingMode pumpingMode)
        {
            double diameter = HydraulicDiameter_m(tubular, pumpingMode);
            if (diameter <= 0 || np <= 0) return 0;
            return (3 * np + 1) / (4 * np) * 8 * Velocity_m_s(flowRate, tubular, pumpingMode) / diameter;
        }

        /// <summary>
        /// Apparent viscosity of a power-law fluid at a wall shear rate: μa = K·γ^(n'-1), with K = K'·(4n'/(3n'+1))^n'
        /// </summary>
        public static double ApparrentViscosity_cP(double shearRate, double kvp, double np)
        {
            if (shearRate <= 0 || np <= 0) return 0;
            double k = kvp * Math.Pow(4 * np / (3 * np + 1), np);
            return k * Math.Pow(shearRate, np - 1) * 1000;
        }

        /// <summary>
        /// Generalised Reynolds number (Metzner-Reed): Re' = ρ v^(2-n') D^n' / (K' 8^(n'-1))
        /// </summary>
        public static double GetReynoldsNumber(FluidTableType.RheologyDataType rheology, double diameter, double velocity, double density)
        {
            if (rheology == null || rheology.Kvp <= 0 || rheology.Np <= 0 || diameter <= 0) return 0;
            double np = rheology.Np;
            return density * Math.Pow(velocity, 2 - np) * Math.Pow(diameter, np) / (rheology.Kvp * Math.Pow(8, np - 1));
        }

        /// <summary>
        /// Fanning friction factor of a power-law fluid: 16/Re' in laminar flow (Re' below 3470 - 1370 n'),
        /// Dodge-Metzner in turbulent flow: 1/√f = (4/n'^0.75)·log10(Re'·f^(1-n'/2)) - 0.4/n'^1.2
        /// </summary>
        public static double FrictionFactor(double re, double np)
        {
            if (re <= 0 || np <= 0) return 0;
            if (re < 3470 - 1370 * np) return 16 / re;
            double a = 4 / Math.Pow(np, 0.75);
            double b = 0.4 / Math.Pow(np, 1.2);
            double x = 1 / Math.Sqrt(0.005); // x = 1/√f
            for (int i = 0; i < 100; i++)
            {
                double next = a * Math.Log10(re * Math.Pow(x, np - 2)) - b;
                if (next <= 0) break;
                if (Math.Abs(next - x) < 1e-10) { x = next; break; }
                x = next;
            }
            return 1 / (x * x);
        }

        /// <summary>
        /// Friction pressure loss per length, Fanning: ΔP/L = 2 f ρ v² / D, times the correction multipliers (1 for none)
        /// </summary>
        public static double GetPressureDropFromRheologyData_bar_m(FluidTableType.RheologyDataType rheology, double diameter, double velocity, double density,
            double re, double correction, double factorXA, double factorXB)
        {
            if (rheology == null || diameter <= 0) return 0;
            double f = FrictionFactor(re, rheology.Np);
            return 2 * f * density * velocity * velocity / diameter / PA_PER_BAR * correction * factorXA * factorXB;
        }

        /// <summary>
        /// Friction pressure loss per length from measured curves: the curve of the nearest diameter, straight between its
        /// points on log-log axes, scaled to the diameter at equal flow rate with ΔP ∝ D^-4.8 (turbulent flow)
        /// </summary>
        public static double GetPressureDropFromFrictionData_bar_m(FluidTableType.FluidType fluid, double flowRate, double diameter)
        {
            if (fluid == null || fluid.FrictionData == null || fluid.FrictionData.Count == 0 || flowRate <= 0 || diameter <= 0) return 0;
            FluidTableType.FrictionDataType curve = fluid.FrictionData[0];
            foreach (var c in fluid.FrictionData)
                if (Math.Abs(c.Diameter - diameter) < Math.Abs(curve.Diameter - diameter)) curve = c;
            double[] x = { curve.P1X, curve.P2X, curve.P3X };
            double[] y = { curve.P1Y, curve.P2Y, curve.P3Y };
            for (int i = 0; i < 3; i++)
                if (x[i] <= 0 || y[i] <= 0) return 0;
            int k = (flowRate <= x[1]) ? 0 : 1;
            if (x[k + 1] == x[k]) return 0;
            double slope = Math.Log(y[k + 1] / y[k]) / Math.Log(x[k + 1] / x[k]);
            double loss = y[k] * Math.Pow(flowRate / x[k], slope);
            if (curve.Diameter > 0) loss *= Math.Pow(curve.Diameter / diameter, 4.8);
            return loss * fluid.DefaultFactorXA * fluid.DefaultFactorXB;
        }

        /// <summary>
        /// Friction loss multiplier of a proppant-laden slurry over its clean fluid, turbulent flow with f ∝ Re^-0.2,
        /// so ΔPs/ΔPf = (ρs/ρf)^0.8 · μr^0.2 with the relative viscosity μr of a suspension at volume fraction φ:
        /// 1 density ratio only (ρs/ρf); 2 Einstein μr = 1 + 2.5φ; 3 Thomas μr = 1 + 2.5φ + 10.05φ² + 0.00273·e^(16.6φ);
        /// 4 Krieger-Dougherty μr = (1 - φ/φm)^(-2.5φm); 5 Maron-Pierce μr = (1 - φ/φm)^-2
        /// </summary>
        public static double ProppantFrictionCorrection(int method, double proppantConc, double proppantSG, double fluidDensity)
        {
            if (proppantConc <= 0 || proppantSG <= 0 || fluidDensity <= 0) return 1;
            double phi = ProppantVolumeFraction(proppantConc, proppantSG);
            double densityRatio = SlurryDensity_kg_m3(proppantConc, proppantSG, fluidDensity) / fluidDensity;
            double phiRel = Math.Min(phi / MAX_PACKING_FRACTION, 0.99);
            double mr;
            switch (method)
            {
                case 1: return densityRatio;
                case 2: mr = 1 + 2.5 * phi; break;
                case 3: mr = 1 + 2.5 * phi + 10.05 * phi * phi + 0.00273 * Math.Exp(16.6 * phi); break;
                case 4: mr = Math.Pow(1 - phiRel, -2.5 * MAX_PACKING_FRACTION); break;
                default: mr = Math.Pow(1 - phiRel, -2); break;
            }
            return Math.Pow(densityRatio, 0.8) * Math.Pow(mr, 0.2);
        }

        /// <summary>
        /// Volume fraction of proppant in the slurry: φ = (c/ρp) / (1 + c/ρp)
        /// </summary>
        public static double ProppantVolumeFraction(double proppantConc, double proppantSG)
        {
            if (proppantConc <= 0 || proppantSG <= 0) return 0;
            double absoluteVolume = proppantConc / (proppantSG * 1000);
            return absoluteVolume / (1 + absoluteVolume);
        }

        /// <summary>
        /// Slurry density from the concentration added to the clean fluid: ρs = (ρf + c) / (1 + c/ρp)
        /// </summary>
        public static double SlurryDensity_kg_m3(double propConc, double proppantSG, double fluidDensity)
        {
            if (proppantSG <= 0 || propConc <= 0) return fluidDensity;
            return (fluidDensity + propConc) / (1 + propConc / (proppantSG * 1000));
        }

        /// <summary>
        /// Concentration added to the clean fluid from the slurry density (inverse of SlurryDensity_kg_m3):
        /// c = ρp (ρs - ρf) / (ρp - ρs); 0 below the threshold density step
        /// </summary>
        public static double ProppantConcFromDensity(double slurryDensity, double fluidDensity, double proppantSG, double threshold)
        {
            double proppantDensity = proppantSG * 1000;
            if (slurryDensity - fluidDensity <= threshold || slurryDensity <= fluidDensity || slurryDensity >= proppantDensity) return 0;
            return proppantDensity * (slurryDensity - fluidDensity) / (proppantDensity - slurryDensity);
        }

        /// <summary>
        /// Proppant mass per volume of slurry (kg/m³) while a volume of slurry is pumped at an added concentration: c / (1 + c/ρp)
        /// </summary>
        public static double ProppantConcInSlurry(double volume, double propConc, double proppantSG)
        {
            if (volume <= 0 || propConc <= 0 || proppantSG <= 0) return 0;
            return propConc / (1 + propConc / (proppantSG * 1000));
        }

        /// <summary>
        /// Perforation friction: ΔP = ρ/2 · (q / (Cd·A))², A = N·π·d²/4
        /// </summary>
        public static double PerforationFriction_bar(double slurryDensity, double flowRate, WellInjectionPoint injectionPoint)
        {
            if (injectionPoint == null || injectionPoint.NrOfPerforation <= 0 || injectionPoint.PerfDiameter <= 0) return 0;
            double area = injectionPoint.NrOfPerforation * Math.PI / 4 * Math.Pow(injectionPoint.PerfDiameter, 2);
            double velocity = flowRate / 60 / (PERFORATION_DISCHARGE_COEFFICIENT * area);
            return slurryDensity / 2 * velocity * velocity / PA_PER_BAR;
        }

        /// <summary>
        /// Hydrostatic pressure of a fluid column: ρ·g·h
        /// </summary>
        public static double HydrostaticPressure_bar(double density, double verticalHeight)
        {
            return density * GRAVITY * verticalHeight / PA_PER_BAR;
        }

        /// <summary>
        /// 0 for a value that is not a number or infinite
        /// </summary>
        public static float CheckIfValidValue(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0;
            return value;
        }
    }
}
