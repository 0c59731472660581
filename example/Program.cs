using System;
using Aklang2Asm;

namespace Example
{
  // Parses each formula given on the command line (or every built-in example), then prints its
  // compact form and a few of its values and samples.
  public static class Program
  {
    public static void Main(string[] args)
    {
      string[] formulas = args.Length > 0 ? args : Bytebeat.Examples;
      foreach (string formula in formulas)
      {
        Bytebeat.Node node;
        string error;
        if (!Bytebeat.TryParse(formula, out node, out error))
        {
          Console.WriteLine(formula + ": " + error);
          continue;
        }
        Console.WriteLine(Bytebeat.Compact(formula));
        for (int t = 0; t <= 7000; t += 1000)
        {
          ushort at = (ushort)t;
          Console.WriteLine("  t=" + t + " value=" + Bytebeat.Eval(node, at)
              + " sample=" + Bytebeat.Sample(node, at, 128));
        }
      }
    }
  }
}
