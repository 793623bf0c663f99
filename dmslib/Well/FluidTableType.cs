using System.Collections.Generic;

namespace dmslib
{
    /// <summary>
    /// The fluid list (Globals.FluidDataFilename, JSON): each fluid is described by rheology (n', K' over time)
    /// or by measured friction curves
    /// </summary>
    public class FluidTableType
    {
        public List<FluidType> Fluids = new List<FluidType>();

        public enum FluidDescriptions { Rheology, Friction }

        public void ReadFluidList(string path)
        {
            Fluids = Serialization.DeserializeObject<List<FluidType>>(path) ?? new List<FluidType>();
        }

        public void WriteToFile(string path)
        {
            Serialization.SerializeObject(path, Fluids);
        }

        public class FluidType
        {
            public string Name = "";
            public FluidDescriptions Description;
            public List<RheologyDataType> RheologyData;
            public List<FrictionDataType> FrictionData;
            /// <summary>Multipliers of the friction pressure loss of this fluid</summary>
            public double DefaultFactorXA = 1;
            public double DefaultFactorXB = 1;
            /// <summary>Base fluid density, kg/m³</summary>
            public double FluidDensity;

            public FluidType() { }

            public FluidType(string name, FluidDescriptions description, List<RheologyDataType> rheologyData, List<FrictionDataType> frictionData,
                double defaultFactorXA, double defaultFactorXB, double fluidDensity)
            {
                Name = name;
                Description = description;
                RheologyData = rheologyData;
                FrictionData = frictionData;
                DefaultFactorXA = defaultFactorXA;
                DefaultFactorXB = defaultFactorXB;
                FluidDensity = fluidDensity;
            }

            /// <summary>
            /// Rheology of the fluid a given time after mixing: linear between the rows (sorted by Time), the last row after it
            /// </summary>
            public RheologyDataType GetRheologyData(double minutesSinceMixed)
            {
                if (RheologyData == null || RheologyData.Count == 0) return null;
                RheologyDataType previous = RheologyData[0];
                if (minutesSinceMixed <= previous.Time) return previous;
                for (int i = 1; i < RheologyData.Count; i++)
                {
                    RheologyDataType next = RheologyData[i];
                    if (minutesSinceMixed < next.Time)
                    {
                        double f = (minutesSinceMixed - previous.Time) / (next.Time - previous.Time);
                        return new RheologyDataType(previous.Cp + f * (next.Cp - previous.Cp), previous.Np + f * (next.Np - previous.Np),
                            previous.Kvp + f * (next.Kvp - previous.Kvp), minutesSinceMixed);
                    }
                    previous = next;
                }
                return previous;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Power-law rheology at a time after mixing: polymer concentration Cp, flow behaviour index n' and consistency index K' (Pa·sⁿ)
        /// </summary>
        public class RheologyDataType
        {
            public double Cp { get; set; }
            public double Np { get; set; }
            public double Kvp { get; set; }
            public double Time { get; set; }

            public RheologyDataType() { }

            public RheologyDataType(double cp, double np, double kvp, double time)
            {
                Cp = cp;
                Np = np;
                Kvp = kvp;
                Time = time;
            }
        }

        /// <summary>
        /// A measured friction curve for one inner diameter: three points (flow rate, pressure loss), straight between them on log-log axes
        /// </summary>
        public class FrictionDataType
        {
            public double Diameter { get; set; }
            public double P1X { get; set; }
            public double P1Y { get; set; }
            public double P2X { get; set; }
            public double P2Y { get; set; }
            public double P3X { get; set; }
            public double P3Y { get; set; }

            public FrictionDataType() { }

            public FrictionDataType(double diameter, double p1x, double p1y, double p2x, double p2y, double p3x, double p3y)
            {
                Diameter = diameter;
                P1X = p1x;
                P1Y = p1y;
                P2X = p2x;
                P2Y = p2y;
                P3X = p3x;
                P3Y = p3y;
            }
        }
    }
}
