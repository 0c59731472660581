/*
 * Unit tests for the Bytebeat parser and evaluator. They check tree building and folding,
 * evaluation at a 16-bit t, sample centring and clipping, whitespace removal and the built-in
 * examples. They also cover positioned error messages, C-like precedence and the defined results
 * for overflow, division by zero and oversized shifts.
 */
using System;
using Xunit;

namespace Aklang2Asm.Tests
{
  public class BytebeatTests
  {
    /// <summary>
    /// Uses the throwing Parse, so a bad formula fails the test with a FormatException rather than
    /// an assertion.
    /// </summary>
    private static ushort Value(string formula, ushort t)
    {
      return Bytebeat.Eval(Bytebeat.Parse(formula), t);
    }

    /// <summary>
    /// A failed TryParse must leave node null, so callers cannot use a partial tree.
    /// </summary>
    private static string Error(string formula)
    {
      Bytebeat.Node node;
      string error;
      Assert.False(Bytebeat.TryParse(formula, out node, out error));
      Assert.Null(node);
      return error;
    }

    [Fact]
    public void ParseBuildsTreeOrThrows()
    {
      Bytebeat.Node node;
      string error;
      Assert.True(Bytebeat.TryParse("t * (2 + 3)", out node, out error));
      Assert.Null(error);
      // 7 * (2 + 3) = 35, with the right operand already reduced to the constant 5.
      Assert.Equal(35, Bytebeat.Eval(node, 7));
      // The constant part is folded while parsing.
      Assert.Equal(Bytebeat.Op.Const, node.B.Op);
      FormatException e = Assert.Throws<FormatException>(() => Bytebeat.Parse("(t"));
      Assert.StartsWith("Bytebeat formula: ", e.Message);
    }

    [Fact]
    public void EvalGivesValueAtT()
    {
      Bytebeat.Node node = Bytebeat.Parse("t*(42&t>>10)");
      Assert.Equal(0, Bytebeat.Eval(node, 1024));
      // At 2048, t>>10 is 2 and 42&2 is 2, giving 4096. At 10240, 42&10 is 10, and 102400 wraps to
      // 36864 in 16 bits.
      Assert.Equal(4096, Bytebeat.Eval(node, 2048));
      Assert.Equal(36864, Bytebeat.Eval(node, 10240));
    }

    [Fact]
    public void SampleCentresLowByteAndScales()
    {
      // The low byte 0xFF minus 128 gives 127, which gain 128 scales to 32512. For 0x17F the low
      // byte is 0x7F, giving -1 and -256.
      Assert.Equal(32512, Bytebeat.Sample(Bytebeat.Parse("t"), 0xFF, 128));
      Assert.Equal(-256, Bytebeat.Sample(Bytebeat.Parse("t"), 0x17F, 128));
      // Above gain 128 the scaled value is clipped to the 16-bit range instead of wrapping.
      Assert.Equal(32767, Bytebeat.Sample(Bytebeat.Parse("t"), 0xFF, 255));
      Assert.Equal(-32768, Bytebeat.Sample(Bytebeat.Parse("t"), 0, 255));
    }

    [Fact]
    public void CompactRemovesWhitespace()
    {
      Assert.Equal("t*(t>>5|t)", Bytebeat.Compact(" t *\t(t>>5\n| t) "));
    }

    [Fact]
    public void ExamplesParse()
    {
      foreach (string formula in Bytebeat.Examples)
      {
        Bytebeat.Node node;
        string error;
        Assert.True(Bytebeat.TryParse(formula, out node, out error), formula + ": " + error);
      }
    }

    [Fact]
    public void ParserReportsErrorsWithPosition()
    {
      Assert.Equal("empty formula", Error(" "));
      Assert.Equal("longer than 120 characters", Error("t" + new string(' ', 120)));
      // Positions are 1-based; a missing token at the end is reported one past the last character.
      Assert.Equal("')' missing at 3", Error("(t"));
      Assert.Equal("':' expected at 5", Error("t?1 2"));
      Assert.Equal("formula incomplete at 4", Error("t+ "));
      Assert.Equal("unknown name 'T' (only t) at 1", Error("T"));
      Assert.Equal("unexpected ')' at 3", Error("t )"));
      Assert.Equal("unexpected '*' at 1", Error("*t"));
      Assert.Equal("bad number '2t' at 1", Error("2t"));
      Assert.Equal("number '65536' too big (max. 65535) at 1", Error("65536"));
      Assert.Equal("number '0x80000000' too big (max. 65535) at 1", Error("0x80000000"));
    }

    /// <summary>
    /// 2&lt;&lt;(2+1) is 16. 2==(2&lt;3) is 2==1, which is 0. 10-3-2 groups left to give 5.
    /// </summary>
    [Theory]
    [InlineData("2<<2+1", 16)]
    [InlineData("2==2<3", 0)]
    [InlineData("1?2:0?3:4", 2)]
    [InlineData("10-3-2", 5)]
    public void PrecedenceAndAssociativityFollowC(string formula, int expected)
    {
      Assert.Equal(expected, Value(formula, 0));
    }

    /// <summary>
    /// Results wrap in 16 bits, and division or remainder by zero gives 0. Shifts of 16 or 63 clear
    /// the value, while a shift of 64 leaves 1 unchanged.
    /// </summary>
    [Theory]
    [InlineData("t+1", 65535, 0)]
    [InlineData("t-1", 0, 65535)]
    [InlineData("t*t", 256, 0)]
    [InlineData("-t", 1, 65535)]
    [InlineData("t/0", 5, 0)]
    [InlineData("t%0", 5, 0)]
    [InlineData("t<<16", 1, 0)]
    [InlineData("t>>63", 32768, 0)]
    [InlineData("t<<64", 1, 1)]
    [InlineData("!t", 5, 0)]
    [InlineData("t&&2", 3, 1)]
    [InlineData("t||7", 0, 1)]
    public void ArithmeticWrapsAndEdgesAreDefined(string formula, int t, int expected)
    {
      Assert.Equal(expected, Value(formula, (ushort)t));
    }
  }
}
