// Stand-in for GarroVia.0.exe, the packaged program, which is another program and can't be had
// here: it writes its working directory, then each argument it received on its own line, and exits
// with the number of arguments it received.
using System;

internal static class Program {
    static int Main(string[] args) {
        Console.WriteLine(Environment.CurrentDirectory);
        foreach (var arg in args) Console.WriteLine(arg);
        return args.Length;
    }
}
