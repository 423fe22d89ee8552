/*
 * Keeps one MariaDB/MySQL connection described by a GDbSetup loaded from a JSON profile file.
 * Connect opens the connection and sets session autocommit, which is off unless CloneDatabase
 * asked otherwise, so statements accumulate in a transaction until Commit or Rollback. Disconnect
 * rolls back open work, and EmergencyRestoreConnect reconnects without throwing. Every statement
 * runs through the GDbSql created with the database. The Db* helpers rewrite ":name" parameters to
 * positional ones first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.Json;
using MySqlConnector;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.Database
{
    public class GDBCommon
    {
        public enum DatabaseType { Informix, MariaDB }

        /// <summary>
        /// ConnectionLost is assigned by GDBException when the connection drops or a listed server
        /// error occurs.
        /// </summary>
        public enum ErrorCategoryEnum { Other, ConnectionLost }
    }

    /// <summary>
    /// Nastavení připojení. Profily jsou v souboru adt_profiles.json vedle knihovny: jméno profilu
    /// → typ databáze, server, port a databáze.
    /// </summary>
    public class GDbSetup
    {
        public string Profile { get; internal set; }
        public GDBCommon.DatabaseType ActiveDatabase { get; internal set; }
        public string Server { get; internal set; }
        public int Port { get; internal set; }
        public string DatabaseName { get; internal set; }
        public string Login { get; internal set; }
        internal IPasswordSecret Password { get; set; }

        public static GDbSetup FromProfile(string a_profil, string a_login, IPasswordSecret a_passwd)
        {
            // The profile file is looked up in the folder of this library's assembly, not the
            // working directory.
            string l_soubor = Path.Combine(Path.GetDirectoryName(typeof(GDbSetup).Assembly.Location), "adt_profiles.json");
            using (JsonDocument l_doc = JsonDocument.Parse(File.ReadAllText(l_soubor)))
            {
                // Profile names are matched exactly, case-sensitively. A null name raises the same
                // exception as an unknown one.
                if (a_profil == null || !l_doc.RootElement.TryGetProperty(a_profil, out JsonElement l_profil))
                {
                    throw new GAdtInvalidArgumentException(21370158, 21300225, null, a_profil, l_soubor);
                }
                // "type" is parsed ignoring case, so "mariadb" gives MariaDB. A missing property
                // throws KeyNotFoundException, and a value of the wrong JSON kind throws
                // InvalidOperationException.
                return new GDbSetup
                {
                    Profile = a_profil,
                    ActiveDatabase = Enum.Parse<GDBCommon.DatabaseType>(l_profil.GetProperty("type").GetString(), true),
                    Server = l_profil.GetProperty("server").GetString(),
                    Port = l_profil.GetProperty("port").GetInt32(),
                    DatabaseName = l_profil.GetProperty("database").GetString(),
                    Login = a_login,
                    Password = a_passwd
                };
            }
        }

        internal GDbSetup Clone(string a_login, IPasswordSecret a_passwd, string a_server, string a_database)
        {
            // The copy is shallow: it shares the password secret object and keeps Profile, type
            // and Port. Each null argument keeps the current value.
            GDbSetup l_setup = (GDbSetup)MemberwiseClone();
            l_setup.Login = a_login ?? Login;
            l_setup.Password = a_passwd ?? Password;
            l_setup.Server = a_server ?? Server;
            l_setup.DatabaseName = a_database ?? DatabaseName;
            return l_setup;
        }
    }

    public class GDbConst
    {
        public string Sysdate { get { return "SYSDATE()"; } }
        public string FromDummy { get { return "FROM DUAL"; } }
    }

    /// <summary>
    /// Jedno připojení s jednou otevřenou transakcí (autocommit je vypnutý): Commit a Rollback ji
    /// ukončí a začne další, Disconnect vrátí, co je otevřené.
    /// </summary>
    public class GDatabase
    {
        private MySqlConnection _connection;
        /// <summary>
        /// Records the intent to be connected. It stays true after a lost connection or
        /// Disconnect(false), and only Disconnect(true) clears it.
        /// </summary>
        private bool _should_be_connected = false;
        /// <summary>
        /// Set only by CloneDatabase, before Connect, so Connect uses it to choose the session
        /// mode.
        /// </summary>
        private bool _autocommit = false;

        public GDatabase(GDbSetup a_setup)
        {
            Setup = a_setup;
            SQL = new GDbSql(this);
            DBConst = new GDbConst();
        }

        public GDbSetup Setup { get; }
        public GDbSql SQL { get; }
        public GDbConst DBConst { get; }
        public bool Prepared { get { return Setup != null; } }
        public bool Connected { get { return _connection != null && _connection.State == ConnectionState.Open; } }
        public bool ShouldBeConnected { get { return _should_be_connected; } }

        internal MySqlConnection Connection { get { return _connection; } }

        public void Connect()
        {
            if (Setup == null)
            {
                throw new GDBException(21370160, 21300227, GDBCommon.DatabaseType.MariaDB, null);
            }
            // With pooling off, each Connect opens a physical connection that Dispose closes.
            // AllowUserVariables lets SQL use @variables.
            MySqlConnectionStringBuilder l_csb = new MySqlConnectionStringBuilder
            {
                Server = Setup.Server,
                Port = (uint)Setup.Port,
                Database = Setup.DatabaseName,
                UserID = Setup.Login,
                Password = Setup.Password?.Password,
                Pooling = false,
                AllowUserVariables = true
            };
            MySqlConnection l_connection = new MySqlConnection(l_csb.ConnectionString);
            try
            {
                l_connection.Open();
                // Session autocommit is set right after opening, so every later statement runs in
                // the chosen transaction mode.
                using (MySqlCommand l_cmd = new MySqlCommand(_autocommit ? "SET autocommit = 1" : "SET autocommit = 0", l_connection))
                {
                    l_cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException ex)
            {
                // The failed connection is disposed, and _connection and _should_be_connected
                // change only after both steps succeed. Only MySqlException is wrapped here.
                l_connection.Dispose();
                throw new GDBException(21370153, 21300220, Setup.ActiveDatabase, ex);
            }
            _connection = l_connection;
            _should_be_connected = true;
        }

        /// <summary>Odpojí se; co je v transakci otevřené, se vrátí.</summary>
        public void Disconnect(bool a_zamerne)
        {
            if (_connection != null)
            {
                try
                {
                    // Rollback runs only on an open connection in transaction mode. If it fails,
                    // the finally block still disposes the connection and the error propagates.
                    if (Connected && !_autocommit)
                    {
                        SQL.Execute("ROLLBACK");
                    }
                }
                finally
                {
                    _connection.Dispose();
                    _connection = null;
                }
            }
            // GDbSql.Disconnect passes false, so ShouldBeConnected stays true and callers can
            // still see that a connection is wanted.
            if (a_zamerne)
            {
                _should_be_connected = false;
            }
        }

        /// <summary>Obnoví připojení po jeho ztrátě.</summary>
        public void EmergencyRestoreConnect()
        {
            try
            {
                // Disposing a broken connection may throw, and that error is ignored.
                _connection?.Dispose();
            }
            catch (Exception)
            {
            }
            _connection = null;
            try
            {
                // A failed reconnect is swallowed, so callers must check Connected afterwards.
                // ShouldBeConnected keeps its value.
                Connect();
            }
            catch (GDBException)
            {
            }
        }

        public void Commit()
        {
            // With autocommit off, the next statement implicitly starts a new transaction. Both
            // Commit and Rollback throw GDBException when not connected.
            SQL.Execute("COMMIT");
        }

        public void Rollback()
        {
            SQL.Execute("ROLLBACK");
        }

        /// <summary>
        /// Nové připojení se stejným nastavením (nebo daným přihlášením); s a_autocommit se každý
        /// příkaz potvrzuje sám (vlákna MULTITASK).
        /// </summary>
        public GDatabase CloneDatabase(bool a_autocommit, string a_login, IPasswordSecret a_passwd, string a_server, string a_database)
        {
            GDatabase l_clone = new GDatabase(Setup.Clone(a_login, a_passwd, a_server, a_database));
            // The mode is set before Connect so the new session starts in it. The clone is
            // independent of this connection's transaction.
            l_clone._autocommit = a_autocommit;
            l_clone.Connect();
            return l_clone;
        }

        public int DbSelectCount(int a_err_number, string a_sql, object a_params)
        {
            // Example: "SELECT COUNT(*) FROM t WHERE id = :id" with new { id = 5 } runs as "... id
            // = ?" with one parameter.
            return SQL.SelectCount(GDbSql.PrevedJmenneParametry(a_sql, a_params, out IGDbType[] l_params), l_params);
        }

        public string DbSelectString(int a_err_number, string a_sql, object a_params)
        {
            GString l_ret = new GString();
            // Fills the GString from the first column of the first row. With no row it receives
            // null.
            SQL.SelectImmediate(GDbSql.PrevedJmenneParametry(a_sql, a_params, out IGDbType[] l_params), l_params, l_ret);
            return l_ret;
        }
    }
}
