/*
 * Exercises MathParser.Calculate over formulas that mix channel parameters, a named constant, the
 * previous result, operators, brackets and INT tables. It also tests the static GetAllParameters,
 * which lists a formula's operands. ParserWithRow fills the parameters the same way in every test:
 * [U1Cn] is the nth value given and density is 1.5.
 */
using System.Collections.Generic;
using DataCreator;
using Xunit;

namespace Dms.Tests
{
    /// <summary>
    /// 012 DataCreator's formula evaluation, filled as MainWindow.CreateData fills it: one parameter
    /// per channel code (float values), then the constants.
    /// </summary>
    public class MathParserTests
    {
        /// <summary>
        /// Channel codes count from 1, so channelValues[0] becomes [U1C1].
        /// </summary>
        static MathParser ParserWithRow(params float[] channelValues)
        {
            MathParser parser = new MathParser();
            for (int i = 0; i < channelValues.Length; i++) parser.Parameters.Add("[U1C" + (i + 1) + "]", channelValues[i]);
            parser.Parameters.Add("density", 1.5);
            return parser;
        }

        [Fact]
        public void FormulaOverChannelsAndConstantsFollowsPrecedenceAndBrackets()
        {
            MathParser parser = ParserWithRow(4f, 6f);

            // (4 + 6) * 1.5 = 15. Then 6 / 2 = 3 and 3 * -1 = -3, so 15 - -3 = 18. This needs /
            // and * to bind before -, and a minus after an operator to count as a sign.
            Assert.True(parser.Calculate("([U1C1] + [U1C2]) * density - [U1C2] / 2 * -1", out double result, out string description, 0));
            Assert.Equal(18.0, result, 9);
            Assert.Equal("OK", description);
        }

        [Fact]
        public void PreviousIsTheChannelsLastResult()
        {
            MathParser parser = ParserWithRow(2f);
            double previous = 0;
            var results = new List<double>();
            // CreateData hands each result back as the next previousValue, which makes a running sum
            for (int row = 0; row < 3; row++)
            {
                // The last argument is what [PREVIOUS] stands for in this call.
                Assert.True(parser.Calculate("[PREVIOUS] + [U1C1]", out double result, out _, previous));
                results.Add(result);
                previous = result;
            }

            Assert.Equal(new List<double> { 2, 4, 6 }, results);
        }

        /// <summary>
        /// The points (0,0), (20,100), (10,50) are used in order of x. 5 gives 25 between 0 and 10,
        /// and 15 gives 50 + 0.5 * 50 = 75 between 10 and 20. Inputs outside the table take the end
        /// point's value.
        /// </summary>
        [Theory]
        [InlineData(5f, 25.0)]      // between two points
        [InlineData(15f, 75.0)]     // between the points given out of order
        [InlineData(-3f, 0.0)]      // below the table: first point's value
        [InlineData(40f, 100.0)]    // above the table: last point's value
        public void IntInterpolatesInTheTable(float channelValue, double expected)
        {
            MathParser parser = ParserWithRow(channelValue);

            Assert.True(parser.Calculate("INT{[U1C1];0,0;20,100;10,50}", out double result, out _, 0));
            Assert.Equal(expected, result, 9);
        }

        [Fact]
        public void IntTakesAnExpressionAndNegativePointsAndIsAnOperandItself()
        {
            MathParser parser = ParserWithRow(3f);

            // 3 - 4 = -1 lies halfway between -2 and 0, giving -10, and 2 * -10 + 1 = -19.
            Assert.True(parser.Calculate("2 * INT{[U1C1] - 4;-2,-20;0,0} + 1", out double result, out _, 0));
            Assert.Equal(-19.0, result, 9);
        }

        /// <summary>
        /// A trailing operator, an unclosed bracket, two operands with no operator, an unknown
        /// channel code, INT without points, an unclosed INT brace, and a number with two dots.
        /// </summary>
        [Theory]
        [InlineData("[U1C1] +")]
        [InlineData("([U1C1] + 1")]
        [InlineData("[U1C1] 2")]
        [InlineData("[U9C9] + 1")]
        [InlineData("INT{[U1C1]}")]
        [InlineData("INT{[U1C1];1,2")]
        [InlineData("1.2.3")]
        public void SyntaxErrorsAndUnknownOperandsAreRefused(string formula)
        {
            MathParser parser = ParserWithRow(1f);

            Assert.False(parser.Calculate(formula, out double result, out string description, 0));
            // Every refused formula leaves result as NaN and gives a non-empty description.
            Assert.True(double.IsNaN(result));
            Assert.False(string.IsNullOrEmpty(description));
        }

        [Fact]
        public void GetAllParametersListsTheOperandsWithoutPreviousAndTablePoints()
        {
            // Operands come back in the order they appear. [PREVIOUS] and the numbers inside the
            // INT braces are left out, while the literal 2.5 is kept.
            string[] parameters = MathParser.GetAllParameters("INT{[U1C1];0,0;10,100} * density + [PREVIOUS] - [U2C3] / 2.5");

            Assert.Equal(new[] { "[U1C1]", "density", "[U2C3]", "2.5" }, parameters);
        }
    }
}
