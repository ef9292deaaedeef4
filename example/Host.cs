// Does the host program's part and no more: loads the plug-in's dll, creates its class through
// reflection and calls its four methods.
using System;
using System.Reflection;

namespace Host {
  internal static class Program {
    // args[0]: path of the plug-in's dll; args[1]: full name of its class.
    private static void Main(string[] args) {
      Assembly plugin = Assembly.LoadFrom(args[0]);
      Type type = plugin.GetType(args[1], true);
      object subassembly = Activator.CreateInstance(type);
      foreach (string name in new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" }) {
        type.GetMethod(name).Invoke(subassembly, null);
      }
    }
  }
}
