using System.IO;
using System.Text;
using torneTec.TargetLink.Xcg;
using Xunit;

namespace NPTServer.Tests
{
    /// <summary>
    /// The rules of TlCLineLengthPostProcessor, one case a rule, on CRLF text.
    /// </summary>
    public class LineLengthRulesTests
    {
        [Theory]
        // Code breaks before the token that passes the limit, one blank more of indent.
        [InlineData("int value = first_operand + second_operand;\r\n", 30, 14, "int value = first_operand +\r\n second_operand;\r\n")]
        // A preprocessor line continues with a trailing backslash.
        [InlineData("#define VALUE (FIRST_OPERAND + SECOND_OPERAND)\r\n", 30, 14, "#define VALUE (FIRST_OPERAND +\\\r\n SECOND_OPERAND)\r\n")]
        // A string literal is cut at the limit column and continued with a backslash.
        [InlineData("s = \"first part of a long text\";\r\n", 20, 14, "s = \"first part of a\\\r\n long text\";\r\n")]
        // A // comment is cut at the limit column and continues with //.
        [InlineData("// first part of a long comment\r\n", 20, 14, "// first part of a l\r\n//ong comment\r\n")]
        // A /* */ comment is cut at the limit column.
        [InlineData("/* first part of a long comment */\r\n", 20, 14, "/* first part of a l\r\nong comment */\r\n")]
        // A /* CTO comment stays whole; the code behind it moves to the next line.
        [InlineData("/* CTO link to the model block */ x = 1;\r\n", 20, 14, "/* CTO link to the model block */\r\n x = 1;\r\n")]
        // An indent is capped at MaxIndent times the TAB width, and the line is measured from there.
        [InlineData("{\r\n                  value = first_operand;\r\n", 30, 2, "{\r\n      value = first_operand;\r\n")]
        public void LongLinesAreBrokenByTheirContext(string code, int lineLength, int maxIndent, string expected)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    TlCLineLengthPostProcessor processor = new TlCLineLengthPostProcessor(lineLength, maxIndent, writer.Encoding, "   ");
                    processor.Process(code.ToCharArray(), code.Length, writer);
                }
                Assert.Equal(expected, Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
    }
}
