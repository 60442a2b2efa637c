/*
 * A small WinForms dialog that shows SqlClass's four connection values in text boxes. On save, it
 * writes them back to SqlClass and to a four-line settings file beside the executable. The written
 * line order is server, user, protected password, database, which is the order Program.Main reads
 * back, so both must change together.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace MustahsilOdeme
{
    public class baglantiayar : Form
    {
        /// <summary>
        /// Resolved against the application base directory rather than the working directory, and
        /// shared with Program.Main and the tests.
        /// </summary>
        public static string ayardosyasi = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "baglantiayar.txt");
        internal TextBox txtserver = new TextBox(), txtsa = new TextBox(), txtpassword = new TextBox { UseSystemPasswordChar = true }, txtrstdatabase = new TextBox();
        internal Button kaydet = new Button { Text = "Kaydet", Left = 120, Top = 130 };

        public baglantiayar()
        {
            Text = "Bağlantı Ayarları";
            ClientSize = new System.Drawing.Size(285, 165);
            string[] etiketler = { "Server", "Kullanıcı", "Şifre", "Rst Veritabanı" };
            string[] degerler = { SqlClass.server, SqlClass.sa, SqlClass.password, SqlClass.rstdatabase };
            TextBox[] kutular = { txtserver, txtsa, txtpassword, txtrstdatabase };
            // Each row sits 30 pixels lower; the fourth box (i = 3) lands at Top 100, leaving room
            // for the button at Top 130.
            for (int i = 0; i < kutular.Length; i++)
            {
                Controls.Add(new Label { Text = etiketler[i], Left = 10, Top = 13 + i * 30, Width = 110 });
                kutular[i].SetBounds(120, 10 + i * 30, 150, 20);
                kutular[i].Text = degerler[i];
                Controls.Add(kutular[i]);
            }
            kaydet.Click += kaydet_Click;
            Controls.Add(kaydet);
        }

        private void kaydet_Click(object sender, EventArgs e)
        {
            SqlClass.server = txtserver.Text;
            SqlClass.sa = txtsa.Text;
            SqlClass.password = txtpassword.Text;
            SqlClass.rstdatabase = txtrstdatabase.Text;
            // The password is encrypted with DPAPI for the current Windows user and stored as
            // Base64, so the file holds no plain-text password.
            File.WriteAllLines(ayardosyasi, new[] { SqlClass.server, SqlClass.sa, Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(SqlClass.password), null, DataProtectionScope.CurrentUser)), SqlClass.rstdatabase });
            Close();
        }
    }
}
