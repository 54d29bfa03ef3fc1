// Mono runs the program as an argument of its runtime, so the process's main module is the runtime
// (mono-sgen), not the program. The path that Environment.ProcessPath gives on .NET Framework, the
// program's own exe, is there the entry assembly's.
namespace Polyfills;

static partial class Polyfill
{
    static Polyfill()
    {
        if (System.Type.GetType("Mono.Runtime") is not null)
        {
            processPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        }
    }
}
