using System;

namespace GalrorenPlusInstaller
{
    /// <summary>
    /// Stand-in for the product installer: prints the arguments it was started with.
    /// </summary>
    internal static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("GalrorenPlusInstaller started with: " + string.Join(" ", args));
        }
    }
}
