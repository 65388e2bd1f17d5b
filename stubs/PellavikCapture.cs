// Stand-in for PellavikCapture.exe, the app that VelmeNex installs: it only says that it started, and where.
using System;

internal static class PellavikCapture
{
    private static void Main()
    {
        Console.WriteLine("Pellavik Capture (stand-in) started in " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
