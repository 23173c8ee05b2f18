// Stand-in for the installed app "COM-JALVOLIN User.exe": it says that it started, and where.
using System;

namespace ComJalvolin.UserApp
{
    internal static class Program
    {
        static void Main()
        {
            Console.WriteLine("COM-JALVOLIN User started in " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
