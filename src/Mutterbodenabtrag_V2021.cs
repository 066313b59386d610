/*
 * Builds, caches and loads a companion proxy assembly, then forwards calls to it through
 * reflection. The static constructor decides whether the proxy DLL beside this assembly must be
 * rebuilt from a text template, fills the template's placeholders and compiles it.
 * InitializeMethods then loads the DLL, looks up four methods and creates one proxy instance.
 * Every instance of this class shares those static fields, so all wrappers call the same proxy
 * object.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class Mutterbodenabtrag_V2021
    {
        /// <summary>
        /// This single proxy instance is created once in InitializeMethods, and every wrapper
        /// passes it as the invocation target.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static Mutterbodenabtrag_V2021()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The proxy DLL sits beside this assembly, but the template is read from the host
            // executable's folder, so the two folders can differ.
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(assemblyDirectory, "55cbbc302f91416c98f2ed9e4c9d286b_Proxy.dll");
            string executableDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templatePath = Path.Combine(executableDirectory, "ProxyDllTemplate.tpl");
            bool needsCompile = false;

            // The DLL is rebuilt when it is missing or older than the template. For example, a DLL
            // written at 10:00 and a template written at 11:00 triggers a rebuild.
            if (!File.Exists(proxyDllPath))
            {
                needsCompile = true;
            }
            else if (File.Exists(templatePath))
            {
                DateTime proxyWriteTime = File.GetLastWriteTime(proxyDllPath);
                DateTime templateWriteTime = File.GetLastWriteTime(templatePath);
                if (proxyWriteTime < templateWriteTime)
                {
                    needsCompile = true;
                }
            }
            else
            {
                // The proxy exists but there is no template to compare against, so the existing
                // proxy is kept and loaded as it is.
            }

            // If a rebuild is needed and the template is absent, ReadAllText throws inside the
            // static constructor, and the type then fails with TypeInitializationException.
            if (needsCompile)
            {
                string template = File.ReadAllText(templatePath);
                string sourceCode = template.Replace("%SubassemblyClassName_Proxy%", "Mutterbodenabtrag_V2021");
                sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "55cbbc302f91416c98f2ed9e4c9d286b");
                sourceCode = sourceCode.Replace("%Version_Proxy%", "13.2.1758.0");

                string[] references = new string[]
                {
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };

                // Deleting first means a failed compile leaves no DLL behind, so the next start
                // compiles again instead of loading the outdated file.
                if (File.Exists(proxyDllPath))
                {
                    File.Delete(proxyDllPath);
                }
                CompileCodes(sourceCode, references, proxyDllPath);
            }

            InitializeMethods(proxyDllPath);
        }

        /// <summary>
        /// Load, lookup and creation errors are rethrown with the DLL path. GetMethod returns null
        /// for a missing name rather than throwing here.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw, so control jumps to the catch block,
                // which rethrows the failure with the proxy's path.
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Mutterbodenabtrag_V2021", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to load proxy assembly " + dllFile + "!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and setting GenerateExecutable to
            // false makes the output a DLL.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                // Only errors stop the build, so warnings alone pass. Each error is added to the
                // exception text on its own line.
                if (results.Errors.HasErrors)
                {
                    StringBuilder messages = new StringBuilder();
                    foreach (CompilerError error in results.Errors)
                    {
                        messages.AppendLine(error.ToString());
                    }
                    throw new ApplicationException("Failed to compile assembly from source!" + messages.ToString());
                }
            }
        }

        /// <summary>
        /// The call passes no arguments, so the proxy method must be parameterless. Its return
        /// value is dropped, and its exceptions arrive wrapped in TargetInvocationException.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// All the work happens in the shared static setup, so the constructor has nothing to do.
        /// </summary>
        public Mutterbodenabtrag_V2021()
        {
        }
    }
}
