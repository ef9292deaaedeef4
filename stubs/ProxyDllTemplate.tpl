// Stand-in for ProxyDllTemplate.tpl, the template that the host program installs beside its
// executable. The plug-in fills in its three tokens and compiles it into the proxy dll.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime {
  public class %SubassemblyClassName_Proxy% {
    private const string Values = "%SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%";

    public %SubassemblyClassName_Proxy%() {
    }

    public void Draw() {
      Console.WriteLine("Draw " + Values);
    }

    public void GetLogicalNames() {
      Console.WriteLine("GetLogicalNames " + Values);
    }

    public void GetInputParameters() {
      Console.WriteLine("GetInputParameters " + Values);
    }

    public void GetOutputParameters() {
      Console.WriteLine("GetOutputParameters " + Values);
    }
  }
}
