using System;
using System.Globalization;
using System.Text;

namespace Aklang2Asm
{
  // Bytebeat formulas: a small 16 bit C-like language over t, the sample index. Operators
  // * / % + -, shifts, bit operators, comparisons, && || and the ?: ternary, decimal or hex
  // numbers up to 65535 and the name t. Everything wraps; / and % by zero come out 0.
  public static class Bytebeat
  {
    public const int MaxLength = 120;

    // Precedence levels, low to high.
    private static readonly string[][] Levels =
    {
      new[] { "||" },
      new[] { "&&" },
      new[] { "|" },
      new[] { "^" },
      new[] { "&" },
      new[] { "==", "!=" },
      new[] { "<", "<=", ">", ">=" },
      new[] { "<<", ">>" },                      // below +- : a<<2+1 is a<<3 like in C
      new[] { "+", "-" },
      new[] { "*", "/", "%" },
    };

    public enum Op
    {
      Const, T, Neg, Not, LogNot,
      Mul, Div, Mod, Add, Sub, Shl, Shr,
      Lt, Le, Gt, Ge, Eq, Ne, And, Xor, Or, LogAnd, LogOr,
      Cond,                                      // a != 0 ? b : c
    }

    public sealed class Node
    {
      public Op Op;
      public ushort Value;                       // Const: the number
      public Node A, B, C;                       // children; C only serves Cond
    }

    // The three unary operators for the runtime. ! answers 0 or 1, the other two wrap.
    public static ushort Unary(Op op, ushort a)
    {
      switch (op)
      {
        case Op.Neg: return unchecked((ushort)(0 - a));
        case Op.Not: return (ushort)~a;
        // Reached for LogNot. Any op other than Neg or Not is treated as !.
        default: return a == 0 ? (ushort)1 : (ushort)0;
      }
    }

    // Every binary operator. Division and modulo by zero answer 0, results wrap modulo 65536,
    // and || and && take both operands already evaluated.
    public static ushort Binary(Op op, ushort a, ushort b)
    {
      switch (op)
      {
        case Op.Mul: return unchecked((ushort)(a * b));
        case Op.Div: return b == 0 ? (ushort)0 : (ushort)(a / b);
        case Op.Mod: return b == 0 ? (ushort)0 : (ushort)(a % b);
        case Op.Add: return unchecked((ushort)(a + b));
        case Op.Sub: return unchecked((ushort)(a - b));
        // The count is masked to 6 bits, so 64 acts as 0 and 65 as 1. Counts from 16 to 63 shift
        // everything out, and the answer is 0.
        case Op.Shl: return (b & 63) < 16 ? unchecked((ushort)(a << (b & 63))) : (ushort)0;
        case Op.Shr: return (b & 63) < 16 ? (ushort)(a >> (b & 63)) : (ushort)0;
        case Op.Lt: return a < b ? (ushort)1 : (ushort)0;
        case Op.Le: return a <= b ? (ushort)1 : (ushort)0;
        case Op.Gt: return a > b ? (ushort)1 : (ushort)0;
        case Op.Ge: return a >= b ? (ushort)1 : (ushort)0;
        case Op.Eq: return a == b ? (ushort)1 : (ushort)0;
        case Op.Ne: return a != b ? (ushort)1 : (ushort)0;
        case Op.And: return (ushort)(a & b);
        case Op.Xor: return (ushort)(a ^ b);
        case Op.Or: return (ushort)(a | b);
        case Op.LogAnd: return (a != 0 && b != 0) ? (ushort)1 : (ushort)0;
        default: return (a != 0 || b != 0) ? (ushort)1 : (ushort)0;   // LogOr
      }
    }

    public static ushort Eval(Node n, ushort t)
    {
      switch (n.Op)
      {
        case Op.Const: return n.Value;
        case Op.T: return t;
        case Op.Neg: case Op.Not: case Op.LogNot: return Unary(n.Op, Eval(n.A, t));
        // Only the chosen branch is evaluated. && and || evaluate both operands, but they have no
        // side effects.
        case Op.Cond: return Eval(n.A, t) != 0 ? Eval(n.B, t) : Eval(n.C, t);
        default: return Binary(n.Op, Eval(n.A, t), Eval(n.B, t));
      }
    }

    // The low byte of the result is an unsigned 8 bit sample with 128 as centre. It is turned
    // into a signed 16 bit value, scaled by gain and shifted right by 7.
    public static short Sample(Node n, ushort t, byte gain)
    {
      // Worked example: a low byte of 0xFF gives (255-128)<<8 = 32512; at gain 128 that is
      // 32512*128>>7 = 32512. Gain 255 can pass 32767, so the result is clipped to the 16 bit
      // range before the short cast, which would otherwise wrap it into a full-scale click.
      return (short)Math.Clamp(((Eval(n, t) & 0xFF) - 128 << 8) * gain >> 7, short.MinValue, short.MaxValue);
    }

    // Removes all whitespace from the formula.
    public static string Compact(string text)
    {
      StringBuilder b = new StringBuilder();
      string t = text ?? "";
      for (int i = 0; i < t.Length; i++)
      {
        char c = t[i];
        if (!char.IsWhiteSpace(c)) b.Append(c);
      }
      return b.ToString();
    }

    // Example formulas.
    public static readonly string[] Examples =
    {
      "t*(t>>5|t>>8)",
      "t*(42&t>>10)",
      "t*((t>>12|t>>8)&63&t>>4)",
      "(t*5&t>>7)|(t*3&t>>10)",
      "t*(t>>11&t>>8&123&t>>3)",
      "(t>>7|t|t>>6)*10+4*(t&t>>13|t>>6)",
    };

    // ---- Parser --------------------------------------------------------------------------------

    private sealed class Parser
    {
      private readonly string s;
      private int pos;

      public Parser(string text) { s = text; }

      public FormatException Fail(string message)
      {
        // The reported position is 1-based and points past leading whitespace, at the token that
        // failed.
        return new FormatException(message + " at " + (Start() + 1));
      }

      private int Start()
      {
        int p = pos;
        while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
        return p;
      }

      // The next token (one or two characters, or a number or a name), "" at the end. No juggling
      // with the position: Accept and Expect keep only what they consumed.
      public string Peek()
      {
        int p = Start();
        if (p >= s.Length) return "";
        char c = s[p];
        // Letters and digits run together into one token, so "2t" or "tt" is a single token.
        // Primary then rejects it as a bad number or an unknown name.
        if (char.IsLetterOrDigit(c))
        {
          int start = p;
          while (p < s.Length && char.IsLetterOrDigit(s[p])) p++;
          return s.Substring(start, p - start);
        }
        // Only the listed two-character operators are joined. Any other pair, such as "=<", is
        // returned as its first character.
        if (p + 1 < s.Length)
        {
          string two = s.Substring(p, 2);
          if (two == "<<" || two == ">>" || two == "<=" || two == ">=" || two == "==" ||
              two == "!=" || two == "&&" || two == "||") return two;
        }
        return c.ToString();
      }

      private bool Accept(string token)
      {
        if (Peek() != token) return false;
        // Start() skips whitespace before the token. The new position lands just past the token
        // that Peek returned, so no whitespace is consumed after it.
        pos = Start() + token.Length;
        return true;
      }

      private void Expect(string token)
      {
        // "missing" is used when the input has already ended, and "expected" when some other token
        // is in the way.
        if (!Accept(token)) throw Fail(Peek() == "" ? "'" + token + "' missing" : "'" + token + "' expected");
      }

      // Conditional := Binary("?" Conditional ":" Conditional)?   (a?b:c?d:e is a?b:(c?d:e))
      public Node Conditional()
      {
        Node n = Binary(0);
        if (!Accept("?")) return n;
        Node yes = Conditional();
        Expect(":");
        // The else branch is parsed by Conditional, so a chain of ?: nests to the right. A ?
        // inside the yes branch is also taken up there, before the ':' is expected.
        return Make(Op.Cond, n, yes, Conditional());
      }

      // Maps a binary operator token to its Op.
      private static Op BinaryOp(string token)
      {
        switch (token)
        {
          case "||": return Op.LogOr;
          case "&&": return Op.LogAnd;
          case "|": return Op.Or;
          case "^": return Op.Xor;
          case "&": return Op.And;
          case "==": return Op.Eq;
          case "!=": return Op.Ne;
          case "<": return Op.Lt;
          case "<=": return Op.Le;
          case ">": return Op.Gt;
          case ">=": return Op.Ge;
          case "<<": return Op.Shl;
          case ">>": return Op.Shr;
          case "+": return Op.Add;
          case "-": return Op.Sub;
          case "*": return Op.Mul;
          case "/": return Op.Div;
          // '%' is the only token of the levels that reaches the default.
          default: return Op.Mod;
        }
      }

      // One left-associative level. The chain stops at the first token that is not an operator
      // of this level; leftover input is reported by the caller.
      private Node Binary(int level)
      {
        // Past the highest level come the unary operators, then primaries.
        if (level == Levels.Length) return Unary();
        Node n = Binary(level + 1);
        while (true)
        {
          string token = Peek();
          // The empty token "" that marks the end is in no level, so the chain ends cleanly at the
          // end of input.
          if (Array.IndexOf(Levels[level], token) < 0) return n;
          Accept(token);
          n = Make(BinaryOp(token), n, Binary(level + 1));
        }
      }

      private Node Unary()
      {
        // Unary operators nest, so "--t" is Neg(Neg(t)).
        if (Accept("-")) return Make(Op.Neg, Unary());
        if (Accept("~")) return Make(Op.Not, Unary());
        if (Accept("!")) return Make(Op.LogNot, Unary());
        if (Accept("+")) return Unary();
        return Primary();
      }

      private Node Primary()
      {
        string tok = Peek();
        if (tok == "") throw Fail("formula incomplete");
        if (Accept("(")) { Node expr = Conditional(); Expect(")"); return expr; }
        // Names are case sensitive; "T" is reported as an unknown name.
        if (tok == "t") { Accept(tok); return new Node { Op = Op.T }; }
        if (char.IsDigit(tok[0]))
        {
          int n;
          // The hex digits must fit 32 bits and the decimal form an int. A longer literal fails
          // here as a bad number rather than as too big. "0x" alone is rejected by the length check.
          bool ok = tok.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
              ? int.TryParse(tok.Substring(2), NumberStyles.AllowHexSpecifier, null, out n)
                  && tok.Length > 2
              : int.TryParse(tok, NumberStyles.None, null, out n);   // just digits, no sign
          if (!ok) throw Fail("bad number '" + tok + "'");
          // Eight hex digits with the top bit set read as a negative int, so n is compared unsigned.
          if ((uint)n > ushort.MaxValue) throw Fail("number '" + tok + "' too big (max. 65535)");
          Accept(tok);
          return new Node { Op = Op.Const, Value = (ushort)n };
        }
        throw Fail(char.IsLetter(tok[0]) ? "unknown name '" + tok + "' (only t)" : "unexpected '" + tok + "'");
      }
    }

    // With only constants underneath, the node is folded into a constant right away.
    private static Node Make(Op op, Node a, Node b = null, Node c = null)
    {
      Node r = new Node { Op = op, A = a, B = b, C = c };
      // Cond folds only when all three parts are constant. Unary nodes have null b and c, so they
      // fold on a alone.
      if (a.Op == Op.Const && (b == null || b.Op == Op.Const) && (c == null || c.Op == Op.Const))
        return new Node { Op = Op.Const, Value = Eval(r, 0) };
      return r;
    }

    public static bool TryParse(string text, out Node node, out string error)
    {
      node = null;
      error = null;
      if (string.IsNullOrWhiteSpace(text)) { error = "empty formula"; return false; }
      // The length is counted on the raw text, whitespace included.
      if (text.Length > MaxLength) { error = "longer than " + MaxLength + " characters"; return false; }
      Parser p = new Parser(text);
      try
      {
        node = p.Conditional();
        // Binary stops silently at a token it does not know, so leftover input is caught here. An
        // example is a stray ')'.
        if (p.Peek() != "") throw p.Fail("unexpected '" + p.Peek() + "'");
        return true;
      }
      catch (FormatException e)
      {
        node = null;
        error = e.Message;
        return false;
      }
    }

    public static Node Parse(string text)
    {
      Node node;
      string error;
      if (!TryParse(text, out node, out error)) throw new FormatException("Bytebeat formula: " + error);
      return node;
    }
  }
}
