/*
 * Evaluates the formulas of calculated channels and lists their operands. A MathParser holds the
 * constant values in Parameters, and each Calculate call builds a new Evaluation over the text.
 * The Evaluation reads the text once from left to right, with one method per level: Expression for
 * + and -, Term for * and /, and Factor for operands, signs and brackets. Every syntax error or
 * unknown name becomes a FormatException, which Calculate returns as description. GetAllParameters
 * runs the same Evaluation with an Operands list, so names are collected instead of looked up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DataCreator
{
    /// <summary>
    /// Evaluates a calculated channel's formula: numbers, + - * / and brackets, channel codes such as [U1C2]
    /// and constant names (their values come from Parameters), [PREVIOUS] (the channel's previous result),
    /// and INT{operand;x1,y1;x2,y2...}, the operand interpolated linearly in the table of points (held at
    /// the end values outside the table).
    /// </summary>
    public class MathParser
    {
        /// <summary>
        /// Matched case-insensitively at the start of a factor.
        /// </summary>
        public const string PREVIOUS = "[PREVIOUS]";
        /// <summary>
        /// The brace is part of the token, so "INT{" is read as one unit while a bare "INT" is read
        /// as an ordinary name.
        /// </summary>
        public const string INT = "INT{";

        /// <summary>
        /// Keys are matched exactly as written, with the default case-sensitive comparer; a channel
        /// code keeps its brackets, as in "[U1C2]".
        /// </summary>
        public Dictionary<string, double> Parameters { get; } = new Dictionary<string, double>();

        /// <summary>The tokens of the special operations that the formula editor offers.</summary>
        public IEnumerable<string> SpecialOperations => new[] { INT };

        /// <summary>
        /// previousValue is what [PREVIOUS] evaluates to. Only FormatException is caught, and on
        /// failure result stays NaN. Division by zero does not fail: doubles give infinity or NaN,
        /// and these are returned with true.
        /// </summary>
        public bool Calculate(string formula, out double result, out string description, double previousValue)
        {
            result = double.NaN;
            try
            {
                var evaluation = new Evaluation(formula ?? "", Parameters, previousValue);
                result = evaluation.Run();
                description = "OK";
                return true;
            }
            catch (FormatException ex)
            {
                description = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The operands of a formula: channel codes, constant names and numbers, in order of appearance,
        /// without [PREVIOUS] and the points of INT tables.
        /// </summary>
        public static string[] GetAllParameters(string formula)
        {
            // Parameters is null here; with Operands set, Parameter never reads it.
            var parameters = new List<string>();
            var evaluation = new Evaluation(formula ?? "", null, 0) { Operands = parameters };
            // A syntax error stops the run, but the operands found up to that point are still
            // returned: for "[U1C2]*2+" the list is [U1C2] and 2, and then the missing operand
            // fails.
            try
            {
                evaluation.Run();
            }
            catch (FormatException)
            {
            }
            return parameters.ToArray();
        }

        /// <summary>A recursive-descent evaluation of one formula.</summary>
        private class Evaluation
        {
            private readonly string text;
            private readonly Dictionary<string, double> parameters;
            private readonly double previousValue;
            /// <summary>
            /// Index of the next unread character; each method only moves it forward.
            /// </summary>
            private int pos;

            /// <summary>Where set, the operands are collected here and unknown names count as zero.</summary>
            public List<string> Operands { get; set; }

            public Evaluation(string text, Dictionary<string, double> parameters, double previousValue)
            {
                this.text = text;
                this.parameters = parameters;
                this.previousValue = previousValue;
            }

            /// <summary>
            /// The whole text has to be consumed. For "2 3" the value 2 is read, and then the run
            /// fails with "Unexpected '3' at position 3".
            /// </summary>
            public double Run()
            {
                double value = Expression();
                SkipSpaces();
                if (pos < text.Length)
                    throw new FormatException($"Unexpected '{text[pos]}' at position {pos + 1}");
                return value;
            }

            /// <summary>
            /// The loop makes the operators left-associative: "8-3-2" is (8-3)-2 = 3.
            /// </summary>
            private double Expression()
            {
                double value = Term();
                while (true)
                {
                    if (Accept('+')) value += Term();
                    else if (Accept('-')) value -= Term();
                    else return value;
                }
            }

            /// <summary>
            /// Expression calls this for each summand, so * and / bind tighter: "2+3*4" is 14.
            /// </summary>
            private double Term()
            {
                double value = Factor();
                while (true)
                {
                    if (Accept('*')) value *= Factor();
                    else if (Accept('/')) value /= Factor();
                    else return value;
                }
            }

            private double Factor()
            {
                SkipSpaces();
                // Unary signs recurse into Factor, so they bind tighter than * and /: "-2*3" is
                // (-2)*3, and "--2" is 2.
                if (Accept('-')) return -Factor();
                if (Accept('+')) return Factor();
                if (Accept('('))
                {
                    double value = Expression();
                    Expect(')');
                    return value;
                }
                // Reached for input such as "2+" or an empty formula.
                if (pos >= text.Length)
                    throw new FormatException("Operand missing at the end of the formula");
                // INT and [PREVIOUS] are checked before brackets and names; otherwise [PREVIOUS]
                // would be looked up as a bracket parameter.
                if (string.Compare(text, pos, INT, 0, INT.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    pos += INT.Length;
                    return Interpolate();
                }
                if (string.Compare(text, pos, PREVIOUS, 0, PREVIOUS.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    pos += PREVIOUS.Length;
                    return previousValue;
                }
                // Digits and points are taken together, so a token such as "1.2.3" is read whole
                // and then fails in TryParse.
                if (char.IsDigit(text[pos]) || text[pos] == '.')
                    return Number(true);
                if (text[pos] == '[')
                {
                    // The first ']' ends the code, and the text between the brackets is not
                    // checked; the whole bracketed token is looked up as it stands.
                    int end = text.IndexOf(']', pos);
                    if (end < 0) throw new FormatException($"Missing ']' after position {pos + 1}");
                    return Parameter(Take(end + 1 - pos));
                }
                // A name starts with a letter or underscore and continues with letters, digits or
                // underscores.
                if (char.IsLetter(text[pos]) || text[pos] == '_')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
                    return Parameter(text.Substring(start, pos - start));
                }
                throw new FormatException($"Unexpected '{text[pos]}' at position {pos + 1}");
            }

            /// <summary>INT{operand;x1,y1;x2,y2...}: the operand read off the table by linear interpolation.</summary>
            private double Interpolate()
            {
                // The operand is a full expression ending at ';' or '}'. The table points are
                // plain numbers. For INT{5;0,0;10,100} the result is 0+(100-0)*(5-0)/(10-0) = 50.
                double x = Expression();
                var points = new List<(double x, double y)>();
                while (Accept(';'))
                {
                    double px = Number(false);
                    Expect(',');
                    double py = Number(false);
                    points.Add((px, py));
                }
                Expect('}');
                if (points.Count == 0) throw new FormatException("INT needs at least one point");
                // Sorting by x makes the order in which the points are written irrelevant.
                points = points.OrderBy(p => p.x).ToList();
                // Outside the table the end values hold, and a single point gives its y for every
                // operand.
                if (x <= points[0].x) return points[0].y;
                if (x >= points[^1].x) return points[^1].y;
                // Here x1 < x <= x2, so the divisor x2-x1 is never zero, even when points share an
                // x.
                int i = points.FindIndex(p => p.x >= x);
                var (x1, y1) = points[i - 1];
                var (x2, y2) = points[i];
                return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
            }

            /// <summary>
            /// isOperand false is used for table points: these may start with '-' and are not
            /// recorded in Operands.
            /// </summary>
            private double Number(bool isOperand)
            {
                SkipSpaces();
                int start = pos;
                if (!isOperand && pos < text.Length && text[pos] == '-') pos++;
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                string token = text.Substring(start, pos - start);
                // The point is the decimal separator whatever the culture. A lone '.' or '-' fails
                // here.
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    throw new FormatException($"Invalid number '{token}' at position {start + 1}");
                // The token is recorded as written, e.g. ".5" rather than 0.5.
                if (isOperand) Operands?.Add(token);
                return value;
            }

            private double Parameter(string name)
            {
                // In collection mode every name yields 0, so the run continues; a division by it
                // gives infinity, not an error.
                if (Operands != null)
                {
                    Operands.Add(name);
                    return 0;
                }
                if (parameters.TryGetValue(name, out double value))
                    return value;
                // A name missing from Parameters makes the whole formula fail.
                throw new FormatException($"Unknown parameter '{name}'");
            }

            private string Take(int length)
            {
                string token = text.Substring(pos, length);
                pos += length;
                return token;
            }

            /// <summary>
            /// Whitespace before any token is skipped here, so spaces are allowed between tokens;
            /// inside a bracketed code they are kept.
            /// </summary>
            private bool Accept(char c)
            {
                SkipSpaces();
                if (pos < text.Length && text[pos] == c)
                {
                    pos++;
                    return true;
                }
                return false;
            }

            private void Expect(char c)
            {
                // The reported position is 1-based, after the skipped spaces.
                if (!Accept(c))
                    throw new FormatException($"'{c}' expected at position {pos + 1}");
            }

            private void SkipSpaces()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }
        }
    }
}
