/*
 * Runs SQL on the GDatabase connection. Every command goes through Proved, which checks the
 * connection, builds a MySqlCommand with the timeout and positional '?' parameters taken from
 * IGDbType.DbValue, runs the given action, and converts driver, IO and invalid-operation errors
 * through GDBException.Z. SelectRows reads a whole result set, and SelectCount, SelectImmediate,
 * Execute and UpdateBlob build on Proved. PrevedJmenneParametry rewrites ":name" placeholders into
 * this positional form using reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MySqlConnector;
using Telvovio.General;

namespace Telvovio.Support.Database
{
    /// <summary>SQL s poziční vazbou parametrů '?' nad připojením GDatabase.</summary>
    public class GDbSql
    {
        private readonly GDatabase _database;
        /// <summary>
        /// Command timeout in seconds. A change applies to commands created after
        /// SetCommandTimeout.
        /// </summary>
        private int _timeout = 30;

        internal GDbSql(GDatabase a_database)
        {
            _database = a_database;
        }

        public void SetCommandTimeout(int a_timeout)
        {
            _timeout = a_timeout;
        }

        public void Connect()
        {
            _database.Connect();
        }

        public void Disconnect()
        {
            _database.Disconnect(false);
        }

        public int SelectCount(string a_sql, params IGDbType[] a_params)
        {
            // A null scalar (no row) converts to 0, while DBNull throws InvalidCastException
            // outside the wrapped error types.
            return Proved(a_sql, a_params, l_cmd => Convert.ToInt32(l_cmd.ExecuteScalar()));
        }

        /// <summary>Sloupce prvního řádku do výstupních hodnot; bez řádku zůstanou prázdné.</summary>
        public void SelectImmediate(string a_sql, IGDbType[] a_params_in, params IGDbType[] a_params_out)
        {
            // Reads every row even though only the first is used.
            List<object[]> l_rows = SelectRows(a_sql, a_params_in, out string[] l_columns);
            for (int i = 0; i < a_params_out.Length; i++)
            {
                ((GDbTypeBase)a_params_out[i]).SetValue(l_rows.Count > 0 && i < l_columns.Length ? l_rows[0][i] : null);
            }
        }

        public void Execute(string a_sql, params IGDbType[] a_params)
        {
            ExecuteNonQuery(a_sql, a_params);
        }

        /// <summary>Blob je první '?' příkazu, za ním následují ostatní parametry.</summary>
        public void UpdateBlob(string a_sql, byte[] a_blob, IGDbType[] a_params)
        {
            // Example: "UPDATE t SET data = ? WHERE id = ?" binds the blob to the first '?' and
            // a_params[0] to the second. a_params must not be null.
            List<IGDbType> l_params = new List<IGDbType> { new GBlob(a_blob) };
            l_params.AddRange(a_params);
            ExecuteNonQuery(a_sql, l_params.ToArray());
        }

        internal int ExecuteNonQuery(string a_sql, IGDbType[] a_params)
        {
            return Proved(a_sql, a_params, l_cmd => l_cmd.ExecuteNonQuery());
        }

        internal List<object[]> SelectRows(string a_sql, IGDbType[] a_params, out string[] a_columns)
        {
            string[] l_columns = null;
            List<object[]> l_rows = Proved(a_sql, a_params, l_cmd =>
            {
                List<object[]> l_ret = new List<object[]>();
                using (MySqlDataReader l_reader = l_cmd.ExecuteReader())
                {
                    // Column names are captured by the closure. On an exception a_columns is never
                    // assigned, because the error propagates.
                    l_columns = new string[l_reader.FieldCount];
                    for (int i = 0; i < l_reader.FieldCount; i++)
                    {
                        l_columns[i] = l_reader.GetName(i);
                    }
                    while (l_reader.Read())
                    {
                        object[] l_row = new object[l_reader.FieldCount];
                        // GetValues stores DBNull.Value for NULL columns.
                        l_reader.GetValues(l_row);
                        l_ret.Add(l_row);
                    }
                }
                return l_ret;
            });
            a_columns = l_columns;
            return l_rows;
        }

        private T Proved<T>(string a_sql, IGDbType[] a_params, Func<MySqlCommand, T> a_akce)
        {
            if (!_database.Connected)
            {
                // The missing connection is reported as ConnectionLost directly, without going
                // through Z.
                throw new GDBException(21370161, 21300228, GDBCommon.DatabaseType.MariaDB, null) { SqlCommand = a_sql, SqlCommandOrig = a_sql, SqlParamsIn = a_params, exceptionCategory = GDBCommon.ErrorCategoryEnum.ConnectionLost };
            }
            try
            {
                using (MySqlCommand l_cmd = new MySqlCommand(a_sql, _database.Connection))
                {
                    l_cmd.CommandTimeout = _timeout;
                    // A null array means no parameters. Parameters are unnamed and bind in order
                    // to the '?' marks, and a null item or null DbValue becomes DBNull.
                    foreach (IGDbType l_param in a_params ?? new IGDbType[0])
                    {
                        l_cmd.Parameters.Add(new MySqlParameter { Value = l_param?.DbValue ?? DBNull.Value });
                    }
                    return a_akce(l_cmd);
                }
            }
            catch (Exception ex) when (ex is MySqlException || ex is IOException || ex is InvalidOperationException)
            {
                throw GDBException.Z(ex, _database, a_sql, a_params);
            }
        }

        /// <summary>
        /// Převede jmenné parametry ":jmeno" (mimo texty v uvozovkách) na '?' s hodnotami vlastností
        /// objektu a_params ve stejném pořadí.
        /// </summary>
        public static string PrevedJmenneParametry(string a_sql, object a_params, out IGDbType[] a_values)
        {
            StringBuilder l_sb = new StringBuilder();
            GDbTypeList l_values = new GDbTypeList();
            // Holds the open quote character, or '\0' outside quotes. A doubled quote closes and
            // reopens, so the state stays correct.
            char l_uvozovka = '\0';
            for (int i = 0; i < a_sql.Length; i++)
            {
                char c = a_sql[i];
                if (l_uvozovka != '\0')
                {
                    if (c == l_uvozovka)
                    {
                        l_uvozovka = '\0';
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    l_uvozovka = c;
                }
                else if (c == ':' && i + 1 < a_sql.Length && (char.IsLetter(a_sql[i + 1]) || a_sql[i + 1] == '_'))
                {
                    int l_start = ++i;
                    while (i < a_sql.Length && (char.IsLetterOrDigit(a_sql[i]) || a_sql[i] == '_')) i++;
                    string l_jmeno = a_sql.Substring(l_start, i - l_start);
                    // The lookup is case-sensitive and needs a public property, such as those of
                    // an anonymous object. A null a_params fails for any name.
                    System.Reflection.PropertyInfo l_prop = a_params?.GetType().GetProperty(l_jmeno);
                    if (l_prop == null)
                    {
                        throw new ArgumentException($"Parametr :{l_jmeno} nemá hodnotu.", nameof(a_params));
                    }
                    // Each occurrence adds a value, so ":id OR x = :id" yields two '?' and two
                    // copies of the value.
                    l_values.Add(l_prop.GetValue(a_params));
                    l_sb.Append('?');
                    // Steps back one character because the for loop's i++ would otherwise skip the
                    // character after the name.
                    i--;
                    continue;
                }
                l_sb.Append(c);
            }
            a_values = l_values.ToArray();
            return l_sb.ToString();
        }
    }
}
