/*
 * Entry point that passes a new DanisanDefteriSektoru and the arguments to Baslat.Calistir,
 * returning its result as the exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace DanisanDefteri;

public static class Giris
{
    /// <summary>
    /// Puts the main thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        return Baslat.Calistir(new DanisanDefteriSektoru(), args);
    }
}
