/*
 * The data types of the formula editor: a job channel with its formula code, the constants and
 * formulas kept in <config>/dc.cfg. Properties, since the editor's lists bind to them.
 */
using System.Collections.Generic;
using dmslib;

namespace DataCreator
{
    /// <summary>
    /// A channel of the chosen job with the code ([U1C2]: unit 1, channel 2) that stands for it in
    /// formulas.
    /// </summary>
    public class ChannelWithCodeType
    {
        public string code { get; set; }
        public double value { get; set; }
        public bool isUsed { get; set; }
        public ChannelViewType channel { get; set; }
    }

    /// <summary>
    /// A named constant that formulas can use.
    /// </summary>
    public class ConstantType
    {
        public string name { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// A formula from the history of the formula editor.
    /// </summary>
    public class FormulaType
    {
        public string formula { get; set; }
    }

    /// <summary>
    /// What the formula editor keeps between runs (dc.cfg).
    /// </summary>
    public class DataCreatorSaveType
    {
        public List<ConstantType> constants = new List<ConstantType>();
        public List<FormulaType> formulas = new List<FormulaType>();
    }
}
