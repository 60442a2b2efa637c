/*
 * Opens a SQL Server connection from static settings, then makes sure a working database exists
 * with its KOOPERATIF, UYE and LOG tables and the columns added to them later. sqlbaglan builds
 * the connection string, opens con and sets the session date order to day-month-year. It then
 * calls rstveritabanibul, rstveritabaniTabloolustur and rstveritabaniguncelle in that order. Every
 * method shares the single static con and cmd, so each step sets cmd.Connection and CommandText
 * again before it executes. Schema statements sit in their own try blocks that ignore any error,
 * so running them against a database that already has them changes nothing.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;

namespace MustahsilOdeme
{
    class SqlClass
    {
        /// <summary>
        /// Shared by every method here; a reader still open on this connection makes the next
        /// command on it throw, which is why rs is closed before any later command.
        /// </summary>
        public static SqlConnection con = new SqlConnection();
        public static SqlCommand cmd = new SqlCommand();
        /// <summary>
        /// Together with sa and password, these form the connection string; no database is named
        /// there, so the session starts in the login's default database and schema batches switch
        /// with USE.
        /// </summary>
        public static string server = "";
        public static string sa = "";
        public static string password = "";
        public static string database = "";
        /// <summary>
        /// Name of the working database; an empty string counts as not configured, and
        /// rstveritabanibul then opens the settings dialog instead of querying the server.
        /// </summary>
        public static string rstdatabase = "";
        public static string query_firma = "";
        public static string query_firma_donem = "";
        public static SqlDataReader rs = null;

        public static DataTable CariAktardata = new DataTable();

        public static bool sqlbaglan()
        {
            try
            {
                con.ConnectionString = "Server=" + SqlClass.server + ";User ID=" + SqlClass.sa + ";Password=" + SqlClass.password;
                // An open failure shows the exception text here and falls through to the state
                // check below, which shows a second message and the settings dialog.
                try
                {
                    con.Open();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Bağlantı Yapılamadı\n" + ex.Message);
                }

                if (con.State == ConnectionState.Open)
                {
                    SqlClass.cmd.Connection = SqlClass.con;
                    // Applies to this session only, so later string literals converted to dates
                    // are read as day/month/year.
                    SqlClass.cmd.CommandText = "Set DateFormat dmy";
                    SqlClass.cmd.ExecuteNonQuery();

                    // The order matters: the database must exist before tables are created in it,
                    // and the tables must exist before columns are added to them.
                    SqlClass.rstveritabanibul();

                    // This runs even right after rstveritabaniolustur created the tables; the
                    // repeated CREATE TABLE statements fail and are ignored.
                    SqlClass.rstveritabaniTabloolustur(SqlClass.rstdatabase, SqlClass.con);

                    SqlClass.rstveritabaniguncelle(SqlClass.rstdatabase, SqlClass.con);

                    return true;
                }
                else
                {
                    MessageBox.Show("Bağlantı Yapılamadı");
                    // The dialog is modal; settings changed there take effect only on a later
                    // call, because this call still returns false.
                    baglantiayar baglanti = new baglantiayar();
                    baglanti.ShowDialog();
                    baglanti.Dispose();
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Wraps the name in brackets and doubles any closing bracket so it stays one identifier,
        /// e.g. my]db becomes [my]]db]; null becomes [].
        /// </summary>
        private static string veritabaniadi(string database__)
        {
            return "[" + (database__ ?? "").Replace("]", "]]") + "]";
        }

        private static void rstveritabanibul()
        {
            if (SqlClass.rstdatabase.Equals(""))
            {
                MessageBox.Show("Rst Veritabanı Bulunamadı. Ayarlardan Kontrol Ediniz...");
                baglantiayar baglanti = new baglantiayar();
                baglanti.ShowDialog();
                baglanti.Dispose();
            }
            else
            {
                bool varmı = false;
                SqlClass.cmd.Connection = SqlClass.con;
                SqlClass.cmd.CommandText = "SELECT * FROM master..sysdatabases";
                SqlClass.rs = SqlClass.cmd.ExecuteReader();
                // Scans every row without stopping at a match; the == comparison is exact and
                // case-sensitive.
                while (SqlClass.rs.Read())
                {
                    if (SqlClass.rs["name"].ToString() == SqlClass.rstdatabase)
                    {
                        varmı = true;
                    }
                }
                // Must close before the next command on the shared connection.
                SqlClass.rs.Close();
                if (varmı == false)
                {
                    MessageBox.Show("Rst Veritabanı Bulunamadı. Şimdi Oluşturulacaktır...");
                    // A create failure, for example a name that differs only in case on a
                    // case-insensitive server, is shown as a message box and not thrown.
                    SqlClass.rstveritabaniolustur(SqlClass.rstdatabase, SqlClass.con);
                }
            }
        }

        public static void rstveritabaniolustur(string database__, SqlConnection con__)
        {
            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "CREATE DATABASE " + veritabaniadi(database__);
                SqlClass.cmd.ExecuteNonQuery();

                // Tables are created at once in the new database.
                SqlClass.rstveritabaniTabloolustur(database__, con__);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public static void rstveritabaniTabloolustur(string database__, SqlConnection con__)
        {
            try
            {
                SqlClass.cmd.Connection = con__;
                // USE inside the batch changes the database context of con, and that context
                // persists after the batch, so later commands on con run in the working database.
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " CREATE TABLE [KOOPERATIF]([FLAG][smallint] NULL,[KOD] [varchar] (50) NOT NULL,[ADI] [varchar] (150) NULL,[HESAPNO] [varchar] (500) NULL,[HESAP] [varchar] (150) NULL,[BANKA] [varchar] (150) NULL,[FIRMA] [varchar] (150) NULL,[DONEM] [varchar] (150) NULL)";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
                //Tablo Mevcut
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " CREATE TABLE [UYE]([KOOPKODU][varchar](50) NULL,[KOOP] [varchar] (500) NULL,[LOGICALREF] [int] NULL,[KOD] [varchar] (50) NULL,[AD] [varchar] (201) NULL,[SOYAD] [varchar] (201) NULL,[IBAN] [varchar] (200) NULL,[FIRMANO] [varchar] (50) NULL)";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
                //Tablo Mevcut
            }


            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " CREATE TABLE [LOG]([ACK][varchar](500) NULL,[AY] [varchar] (5) NULL,[BANKA][varchar](500) NULL,[KOOPKODU] [varchar] (500) NULL,[KOOP] [varchar] (500) NULL,[HESAPNO] [varchar] (500) NULL,[HESAP] [varchar] (500) NULL,[ADI] [varchar] (500) NULL,[SOYADI] [varchar] (500) NULL,[TUTAR] [varchar] (500) NULL,[IND] [varchar] (500) NULL,[VERGI_ODM] [varchar] (500) NULL,[IBAN] [varchar] (500) NULL,[ODM_AD] [varchar] (500) NULL,[ODM_SOYAD] [varchar] (500) NULL,[ODM_IBAN] [varchar] (500) NULL,[DOSYAADI] [varchar] (500) NULL,[GRUP] [varchar] (500) NULL)";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
                //Tablo Mevcut
            }


        }

        /// <summary>
        /// Each column is added in its own statement and try block, so one column that already
        /// exists does not stop the others from being added.
        /// </summary>
        public static void rstveritabaniguncelle(string database__, SqlConnection con__)
        {
            try
            {
                SqlClass.cmd.Connection = con__;
                // The column is nullable and the default has no WITH VALUES, so existing rows get
                // NULL and only new inserts that omit the column get ''.
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE UYE ADD ODM_AD VARCHAR(201) NULL DEFAULT ''";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE UYE ADD ODM_SOYAD VARCHAR(201) NULL DEFAULT ''";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE UYE ADD ODM_IBAN VARCHAR(201) NULL DEFAULT ''";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                // The '0' literal is converted to smallint 0 for new rows; existing rows stay
                // NULL.
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE UYE ADD VERGI_ODM smallint NULL DEFAULT '0'";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE KOOPERATIF ADD DOSYAADI VARCHAR(201) NULL DEFAULT ''";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE UYE ADD UNVAN VARCHAR(201) NULL DEFAULT ''";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE LOG ADD KUL VARCHAR(201) NULL DEFAULT ''";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }

            try
            {
                SqlClass.cmd.Connection = con__;
                // No default is given, so rows that do not set TARIH, old or new, hold NULL.
                SqlClass.cmd.CommandText = "USE " + veritabaniadi(database__) + " ALTER TABLE LOG ADD TARIH datetime";
                SqlClass.cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

    }
}
