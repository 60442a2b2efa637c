using System;
using System.IO;

namespace MustahsilOdeme
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            if (File.Exists(baglantiayar.ayardosyasi))
            {
                string[] ayar = File.ReadAllLines(baglantiayar.ayardosyasi);
                SqlClass.server = ayar[0];
                SqlClass.sa = ayar[1];
                SqlClass.password = ayar[2];
                SqlClass.rstdatabase = ayar[3];
            }
            SqlClass.sqlbaglan();
        }
    }
}
