/*
 * Loads the saved connection settings into SqlClass's static fields if the settings file exists,
 * then connects through SqlClass.sqlbaglan.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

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
                // The third line is DPAPI-protected Base64 that only the same Windows user can
                // unprotect; if that fails, the password keeps its previous value.
                try { SqlClass.password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ayar[2]), null, DataProtectionScope.CurrentUser)); }
                catch (Exception) { }
                SqlClass.rstdatabase = ayar[3];
            }
            SqlClass.sqlbaglan();
        }
    }
}
