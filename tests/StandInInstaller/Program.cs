/*
 * Writes a file named after its own assembly plus ".ran" beside it, then exits.
 */
using System.IO;
using System.Reflection;

namespace StandInInstaller
{
    internal class Program
    {
        private static void Main()
        {
            File.WriteAllText(Assembly.GetExecutingAssembly().Location + ".ran", "ran");
        }
    }
}
