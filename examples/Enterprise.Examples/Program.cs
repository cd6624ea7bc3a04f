using System;
using System.Linq;

namespace Enterprise.Examples
{
    // Enterprise.Examples.exe <verb> ...: one static method per verb, each in its own file.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            switch (verb)
            {
                case "extract": return ExtractExample.Run(rest);
                case "classify": return ClassifyExample.Run(rest);
                case "split": return SplitExample.Run(rest);
                default:
                    Console.Error.WriteLine("usage: Enterprise.Examples.exe extract <document> | classify <training folder> <document>... | split <file.tif|file.pdf> <class of page 1> <class of page 2> ...");
                    return 2;
            }
        }
    }
}
