using System;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly {
  [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
  [SuppressMessage("Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
  internal class RStO12_Tafel_1_Zeile_5_V2019_1 {
    private static object _subassemblyProxy;
    private static MethodInfo _DrawMethod;
    private static MethodInfo _GetLogicalNamesMethod;
    private static MethodInfo _GetInputParametersMethod;
    private static MethodInfo _GetOutputParametersMethod;

    static RStO12_Tafel_1_Zeile_5_V2019_1() {
      _subassemblyProxy = null;
      _DrawMethod = null;
      _GetLogicalNamesMethod = null;
      _GetInputParametersMethod = null;
      _GetOutputParametersMethod = null;

      // The dll path comes from this assembly's folder, but the template path comes from the
      // executable's folder. These can be different directories.
      string curDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
      string dllFile = System.IO.Path.Combine(curDir, "eeafa0d96b9142908847cca4fc5bb7dd_Proxy.dll");

      string appDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
      string fileOfProxyDllTemplate = System.IO.Path.Combine(appDir, "ProxyDllTemplate.tpl");

      bool bCompileCode = false;

      // if proxy dll doesn't exist or it's outdated then we need to compile the proxy code
      if (!System.IO.File.Exists(dllFile)) {
        bCompileCode = true;
      }
      else {
        // Verify the proxy dll is newer than the compile code template.
        // Note: as long as the dlls will be updated whenever there is a change to the Template,
        // such as a rebuild for a new release, then the existing Proxy dll can server from day one.
        if (System.IO.File.Exists(fileOfProxyDllTemplate)) {
          DateTime proxyDllTime = System.IO.File.GetLastWriteTime(dllFile);
          DateTime compileCodeTemplateTime = System.IO.File.GetLastWriteTime(fileOfProxyDllTemplate);

          // if proxy dll is older than the compile code template then we need to compile the dll again
          if (proxyDllTime < compileCodeTemplateTime) {
            bCompileCode = true;
          }
        }
        else {
          // template code does not exist, but try to just use the existing proxy dll.
          InitializeMethods(dllFile);
          return;
        }
      }

      if (bCompileCode) {
        // Reached when the template exists, or when the dll is missing; with both files missing
        // this throws, and the static constructor fails, leaving the type unusable for the rest of
        // the process.
        string proxyCodesTemplate = System.IO.File.ReadAllText(fileOfProxyDllTemplate);
        // The placeholder tokens must match the template text exactly, because Replace is
        // case-sensitive and leaves an unmatched token in the source.
        string proxyCodes = proxyCodesTemplate.Replace("%SubassemblyClassName_Proxy%", "RStO12_Tafel_1_Zeile_5_V2019_1");
        proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%", "eeafa0d96b9142908847cca4fc5bb7dd");
        proxyCodes = proxyCodes.Replace("%Version_Proxy%", "13.0.613.0");

        // The assembly names are dynamically added according to the actual Subassembly implementation
				// Those assemblies are referenced by the Subassembly implementation
        string[] assembliesToReference = new string[] { 
                "System.Windows.Forms.dll", 
								"Microsoft.CSharp.dll",
								"System.dll" };

        // The old dll is removed before compiling. Once it has been loaded into the process, the
        // file is locked until the process ends.
        if (File.Exists(dllFile))
          File.Delete(dllFile);

        CompileCodes(proxyCodes, assembliesToReference, dllFile);
      }

      InitializeMethods(dllFile);
    }

    private static void InitializeMethods(string dllFile) {
      try {
        Assembly assembly = Assembly.LoadFrom(dllFile);
        // Passing true makes a missing type throw. This name must match the namespace and class
        // that the template produces.
        Type subassemblyProxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RStO12_Tafel_1_Zeile_5_V2019_1", true);
        // GetMethod looks up public members by name only, so an overloaded name in the template
        // would make it throw.
        _DrawMethod = subassemblyProxyType.GetMethod("Draw");
        _GetLogicalNamesMethod = subassemblyProxyType.GetMethod("GetLogicalNames");
        _GetInputParametersMethod = subassemblyProxyType.GetMethod("GetInputParameters");
        _GetOutputParametersMethod = subassemblyProxyType.GetMethod("GetOutputParameters");
        // The proxy instance is static, so every wrapper instance forwards to this single object.
        _subassemblyProxy = Activator.CreateInstance(subassemblyProxyType);
      }
      catch (Exception e) {
        // The cause goes on to whoever catches the type initialization failure.
        throw new System.ApplicationException("Failed to load the proxy from " + dllFile + "!", e);
      }
    }

    private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath) {
      // The third argument requests debug information alongside the dll at the output path.
      CompilerParameters objCompilerParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
      objCompilerParams.GenerateExecutable = false;
      CompilerResults results;
      using (CSharpCodeProvider cs = new CSharpCodeProvider()) {
        results = cs.CompileAssemblyFromSource(objCompilerParams, sourceCodes);
        // The text of each compiler error is appended to the message so the cause reaches whoever
        // catches the type initialization failure.
        if (results.Errors.HasErrors) {
          // if there are errors when compiling codes, there is nothing that we can do.
          string errors = "";
          foreach (CompilerError error in results.Errors)
            errors += Environment.NewLine + error.ToString();
          throw new System.ApplicationException("Failed to compile assembly from source!" + errors);
        }
      }
    }

    public void Draw() {
      _DrawMethod.Invoke(_subassemblyProxy, null);
    }

    public void GetLogicalNames() {
      _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
    }

    public void GetOutputParameters() {
      _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
    }

    public void GetInputParameters() {
      _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
    }

  }
}
