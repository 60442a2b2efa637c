/*
 * xUnit tests that drive SqlClass against a stub server started once per test class by
 * SqlServerStub through python3. Each test runs the code under test inside izle, whose WinForms
 * timer records every visible form in acilan and closes it: the settings dialog is recorded by its
 * database text, and any other form by its private msgbox_text field. Afterwards the tests check
 * the resulting databases over a separate connection with kolonlar.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MustahsilOdeme.Tests
{
    public class SqlServerStub : IDisposable
    {
        public readonly string server;
        readonly Process process;

        public SqlServerStub()
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
            // the stub can bind that port itself.
            var bos = new TcpListener(IPAddress.Loopback, 0);
            bos.Start();
            int port = ((IPEndPoint)bos.LocalEndpoint).Port;
            bos.Stop();
            // The stub path is four directories above the test binaries, and the last argument is
            // a fresh random temp path.
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sqlserver.py"), folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            process = Process.Start(new ProcessStartInfo("python3", $"\"{stub}\" {port} sa gizli \"{folder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the stub's first output line, so no test connects before the stub has
            // produced it.
            process.StandardOutput.ReadLine();
            // The host,port form is how SqlClient takes an explicit TCP port.
            server = "127.0.0.1," + port;
        }

        public void Dispose() => process.Kill();
    }

    public class SqlClassTests : IClassFixture<SqlServerStub>
    {
        readonly string server;
        readonly List<string> acilan = new List<string>();
        /// <summary>
        /// By default the settings dialog is closed unchanged; a test may replace this to fill in
        /// and save the form instead.
        /// </summary>
        Action<baglantiayar> ayarda = a => a.Close();

        public SqlClassTests(SqlServerStub stub)
        {
            server = stub.server;
            // SqlClass.con is static and shared, so any connection left open by an earlier test is
            // closed first.
            SqlClass.con.Close();
            SqlClass.server = server;
            SqlClass.sa = "sa";
            SqlClass.password = "gizli";
        }

        T izle<T>(Func<T> is_)
        {
            // A WinForms Timer ticks through the message loop, so it still fires while ShowDialog
            // or a message box inside is_ is pumping messages.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // ToList takes a snapshot because closing forms changes Application.OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    if (f is baglantiayar a)
                    {
                        acilan.Add("baglantiayar " + a.txtrstdatabase.Text);
                        ayarda(a);
                    }
                    else
                    {
                        acilan.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        f.Close();
                    }
                }
            };
            timer.Start();
            // Disposing stops the timer even if is_ throws.
            try { return is_(); } finally { timer.Dispose(); }
        }

        SqlConnection baglanti()
        {
            var con = new SqlConnection("Server=" + server + ";User ID=sa;Password=gizli");
            con.Open();
            return con;
        }

        static void kolonlar(SqlConnection con, string database, params string[] tablolar)
        {
            // Each argument is a table name followed by expected column names; "LOG KUL TARIH"
            // passes if LOG has at least KUL and TARIH, and extra columns are allowed.
            foreach (string[] tablo in tablolar.Select(t => t.Split(' ')))
                using (var rs = new SqlCommand("USE [" + database + "] SELECT * FROM " + tablo[0], con).ExecuteReader())
                    Assert.Empty(tablo.Skip(1).Except(Enumerable.Range(0, rs.FieldCount).Select(rs.GetName)));
        }

        [Fact]
        public void kaydedilen_ayarlarla_baslangic_rst_veritabanini_olusturur()
        {
            // The dialog should first show ONCEKI, proving it was filled from the in-memory
            // values.
            SqlClass.rstdatabase = "ONCEKI";
            ayarda = a =>
            {
                a.txtserver.Text = server;
                a.txtsa.Text = "sa";
                a.txtpassword.Text = "gizli";
                a.txtrstdatabase.Text = "BASLANGIC";
                a.kaydet.PerformClick();
            };
            izle(() => new baglantiayar().ShowDialog());
            Assert.DoesNotContain("gizli", File.ReadAllText(baglantiayar.ayardosyasi));
            // With every field cleared, startup can only reach BASLANGIC by reading the file just
            // saved.
            SqlClass.server = SqlClass.sa = SqlClass.password = SqlClass.rstdatabase = "";
            izle(() => typeof(SqlClass).Assembly.EntryPoint.Invoke(null, null));

            Assert.Equal(new[] { "baglantiayar ONCEKI", "Rst Veritabanı Bulunamadı. Şimdi Oluşturulacaktır..." }, acilan);
            using (var con = baglanti())
                kolonlar(con, "BASLANGIC", "UYE KOD");
        }

        [Fact]
        public void sqlbaglan_rst_veritabanini_hazirlar_ve_hazir_olani_degistirmez()
        {
            // A ] inside a bracketed name must be doubled, so the database is queried as
            // YENI]]RST.
            SqlClass.rstdatabase = "YENI]RST";
            Assert.True(izle(SqlClass.sqlbaglan));
            Assert.Equal(new[] { "Rst Veritabanı Bulunamadı. Şimdi Oluşturulacaktır..." }, acilan);
            using (var con = baglanti())
                kolonlar(con, "YENI]]RST", "UYE ODM_AD ODM_SOYAD ODM_IBAN VERGI_ODM UNVAN", "KOOPERATIF DOSYAADI", "LOG KUL TARIH");

            // A second run on the now-existing database must show no message at all.
            SqlClass.con.Close();
            acilan.Clear();
            Assert.True(izle(SqlClass.sqlbaglan));
            Assert.Empty(acilan);
        }

        [Fact]
        public void yanlis_sifre_baglanti_ayarlarini_acar()
        {
            SqlClass.password = "yanlis";
            SqlClass.rstdatabase = "RST";
            Assert.False(izle(SqlClass.sqlbaglan));
            // The first message begins with its caption, a newline and the server's login error.
            Assert.StartsWith("Bağlantı Yapılamadı\nLogin failed for user 'sa'.", acilan[0]);
            Assert.Equal(new[] { "Bağlantı Yapılamadı", "baglantiayar RST" }, acilan.Skip(1));
        }

        [Fact]
        public void rst_veritabani_adi_yoksa_baglanti_ayarlarini_acar()
        {
            // An empty name gives a message and then the dialog with an empty database box.
            SqlClass.rstdatabase = "";
            izle(SqlClass.sqlbaglan);
            Assert.Equal(new[] { "Rst Veritabanı Bulunamadı. Ayarlardan Kontrol Ediniz...", "baglantiayar " }, acilan);
        }

        [Fact]
        public void rstveritabaniolustur_kendi_baglantisinda_uc_tabloyu_kurar()
        {
            using (var con = baglanti())
            {
                izle(() => { SqlClass.rstveritabaniolustur("AYRI", con); return 0; });
                // Each of the three tables is checked by one known column.
                kolonlar(con, "AYRI", "KOOPERATIF KOD", "UYE KOD", "LOG ACK");
            }
            Assert.Empty(acilan);
        }

        [Fact]
        public void eski_rst_veritabani_tekrar_tekrar_guncellenir()
        {
            using (var con = baglanti())
            {
                // Builds an older layout where UYE has only KOD and there is no KOOPERATIF or LOG
                // table.
                new SqlCommand("CREATE DATABASE [ESKI] ", con).ExecuteNonQuery();
                new SqlCommand("USE [ESKI] CREATE TABLE UYE(KOD varchar(50))", con).ExecuteNonQuery();
                // Running both steps twice checks that they can repeat on an existing database
                // without failing or losing columns.
                for (int i = 0; i < 2; i++)
                {
                    SqlClass.rstveritabaniTabloolustur("ESKI", con);
                    SqlClass.rstveritabaniguncelle("ESKI", con);
                }
                kolonlar(con, "ESKI", "UYE KOD ODM_AD ODM_SOYAD ODM_IBAN VERGI_ODM UNVAN", "KOOPERATIF DOSYAADI", "LOG KUL TARIH");
            }
        }
    }
}
