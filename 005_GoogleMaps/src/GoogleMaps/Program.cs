/*
 * Runs only the satellite source's Start, which fetches and parses the start page, then exits.
 */
using System;

namespace GoogleMaps
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
    static class Program
    {

        [STAThread]
        static void Main()
        {
            MapSourceSatellite plugin = new MapSourceSatellite();
            plugin.Start();
        }
    }
}
