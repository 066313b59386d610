// Stand-in for the CAD host's proxy template. The subassembly replaces the placeholders and
// compiles this into its proxy DLL; each method prints the call and what was put in.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public %SubassemblyClassName_Proxy%()
        {
        }

        public void Draw() { Report("Draw"); }

        public void GetLogicalNames() { Report("GetLogicalNames"); }

        public void GetInputParameters() { Report("GetInputParameters"); }

        public void GetOutputParameters() { Report("GetOutputParameters"); }

        private static void Report(string call)
        {
            Console.WriteLine(call + ": %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%");
        }
    }
}
