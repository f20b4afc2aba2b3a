// Stand-in for the product's main program, ejsme.exe, inside the wizard's payload. It only
// carries a file version, which the wizard reads as the new build.
using System.Reflection;

[assembly: AssemblyFileVersion("400.1.0.0")]

namespace Ejsme
{
    class Program
    {
        static void Main()
        {
        }
    }
}
