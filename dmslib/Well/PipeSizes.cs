using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace dmslib
{
    /// <summary>
    /// The tubular catalogue (Globals.TubularDataFilename, JSON): sizes in inch and mm, weights in lb/ft and kg/m
    /// </summary>
    public class PipeSizes
    {
        const double MM_PER_INCH = 25.4;
        const double KG_M_PER_LB_FT = 1.48816;

        public List<PipeSizeType> PipeList = new List<PipeSizeType>();

        public void ReadFromFile(string path)
        {
            PipeList = Serialization.DeserializeObject<List<PipeSizeType>>(path) ?? new List<PipeSizeType>();
            SortList();
        }

        public void WriteToFile(string path)
        {
            Serialization.SerializeObject(path, PipeList);
        }

        /// <summary>
        /// Orders by outer diameter, then by weight, so that sizes of one nominal size stay together
        /// </summary>
        public void SortList()
        {
            PipeList = PipeList.OrderBy(x => x.OD_inch).ThenBy(x => x.NominalPipeSize).ThenBy(x => x.Weight_lb_ft).ToList();
        }

        /// <summary>
        /// A tubular size; each value in inch (lb/ft) and in mm (kg/m), setting one sets the other
        /// </summary>
        public class PipeSizeType
        {
            double odInch, idInch, weightLbFt;

            public string NominalPipeSize { get; set; } = "";
            public double OD_inch { get { return odInch; } set { odInch = value; } }
            [JsonIgnore]
            public double OD_mm { get { return System.Math.Round(odInch * MM_PER_INCH, 2); } set { odInch = value / MM_PER_INCH; } }
            public double ID_inch { get { return idInch; } set { idInch = value; } }
            [JsonIgnore]
            public double ID_mm { get { return System.Math.Round(idInch * MM_PER_INCH, 2); } set { idInch = value / MM_PER_INCH; } }
            public double Weight_lb_ft { get { return weightLbFt; } set { weightLbFt = value; } }
            [JsonIgnore]
            public double Weight_kg_m { get { return System.Math.Round(weightLbFt * KG_M_PER_LB_FT, 2); } set { weightLbFt = value / KG_M_PER_LB_FT; } }
        }
    }
}
