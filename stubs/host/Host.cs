// Stand-in for the CAD host program, which is not rebuilt here. It does the host's part only:
// loads the subassembly's assembly, creates Subassembly.Mutterbodenabtrag_V2021 by name and
// calls its public methods.
using System;
using System.IO;
using System.Reflection;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string dllPath = args.Length > 0
                ? Path.GetFullPath(args[0])
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mutterbodenabtrag_V2021.dll");
            Type type = Assembly.LoadFrom(dllPath).GetType("Subassembly.Mutterbodenabtrag_V2021", true);
            object subassembly = Activator.CreateInstance(type);
            foreach (string method in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            {
                type.GetMethod(method).Invoke(subassembly, null);
            }
        }
    }
}
