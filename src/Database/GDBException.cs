/*
 * Turns database failures into a single exception type that carries the server error number and
 * text, the SQL command, its parameters and a category. The constructor takes these from an inner
 * GDBException (direct or one level down), otherwise from the first MySqlException in the inner
 * chain, otherwise from its own arguments. Z is the factory GDbSql uses on driver errors: it picks
 * the SIGNAL subclass, attaches the command and marks lost connections. GSplError is the payload
 * the subclass exposes.
 */
using System;
using System.IO;
using MySqlConnector;
using Telvovio.General;

namespace Telvovio.Support.Database
{
    /// <summary>
    /// Chyba databáze: číslo a text chyby serveru, příkaz a jeho parametry a kategorie chyby
    /// (ConnectionLost pro ztracené nebo odmítnuté připojení).
    /// </summary>
    public class GDBException : Exception
    {
        /// <summary>
        /// Server error numbers that mean ConnectionLost when no inner GDBException supplies a
        /// category.
        /// </summary>
        private static readonly int[] _ztrata_spojeni = { 1042, 1053, 1927, 2006, 2013, 4031 };

        public GDBException(int a_err_number, int a_err_text_number, GDBCommon.DatabaseType a_db_type, Exception a_inner)
            : base(GException.FormatMessage(a_err_number, a_err_text_number, (a_inner as GDBException)?.SqlErrText ?? NajdiMySql(a_inner)?.Message ?? a_inner?.Message), a_inner)
        {
            // Only the inner exception and its direct inner are checked, so wrapping a
            // GDBException copies its data instead of rebuilding it.
            GDBException l_db = a_inner as GDBException ?? a_inner?.InnerException as GDBException;
            MySqlException l_my = NajdiMySql(a_inner);
            // Example: an inner driver error with Number 2013 gives SqlErrNumber 2013 instead of
            // a_err_number, and the number's place in the list makes the category ConnectionLost.
            SqlErrNumber = l_db?.SqlErrNumber ?? l_my?.Number ?? a_err_number;
            SqlErrText = l_db?.SqlErrText ?? l_my?.Message ?? a_inner?.Message;
            SqlCommand = l_db?.SqlCommand;
            SqlCommandOrig = l_db?.SqlCommandOrig;
            SqlParamsIn = l_db?.SqlParamsIn;
            // An inherited category wins even when it is Other. The number list decides only when
            // no inner GDBException carries a category.
            exceptionCategory = l_db?.exceptionCategory ?? (Array.IndexOf(_ztrata_spojeni, SqlErrNumber) >= 0 ? GDBCommon.ErrorCategoryEnum.ConnectionLost : GDBCommon.ErrorCategoryEnum.Other);
        }

        public int SqlErrNumber { get; }
        public string SqlErrText { get; }
        public string SqlCommand { get; internal set; }
        public string SqlCommandOrig { get; internal set; }
        public IGDbType[] SqlParamsIn { get; internal set; }
        public GDBCommon.ErrorCategoryEnum? exceptionCategory { get; internal set; }

        /// <summary>Jde o chybu databáze (GDBException nebo chyba ovladače kdekoli v řetězu vnořených chyb)?</summary>
        public static bool IsSqlError(Exception a_ex)
        {
            // Walks the whole InnerException chain, so a driver error wrapped at any depth counts.
            for (Exception l_ex = a_ex; l_ex != null; l_ex = l_ex.InnerException)
            {
                if (l_ex is GDBException || l_ex is MySqlException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the outermost MySqlException in the chain, or null.
        /// </summary>
        private static MySqlException NajdiMySql(Exception a_ex)
        {
            for (Exception l_ex = a_ex; l_ex != null; l_ex = l_ex.InnerException)
            {
                if (l_ex is MySqlException l_my)
                {
                    return l_my;
                }
            }
            return null;
        }

        /// <summary>
        /// Chyba ovladače jako GDBException; chyba vyvolaná procedurou (SIGNAL, číslo 1644) je
        /// zároveň IGSplException.
        /// </summary>
        internal static GDBException Z(Exception a_ex, GDatabase a_database, string a_sql, IGDbType[] a_params)
        {
            MySqlException l_my = a_ex as MySqlException;
            GDBException l_ret = l_my != null && l_my.Number == 1644
                ? new GDBSplException(a_ex)
                : new GDBException(21370162, 21300229, GDBCommon.DatabaseType.MariaDB, a_ex);
            // SqlCommandOrig receives the same positional SQL text that was sent to the driver.
            l_ret.SqlCommand = a_sql;
            l_ret.SqlCommandOrig = a_sql;
            l_ret.SqlParamsIn = a_params;
            // Overrides the category computed in the constructor. The connection state is read
            // after the failure, so a dropped connection marks even unlisted errors as
            // ConnectionLost.
            if (!a_database.Connected || a_ex is IOException || a_ex.InnerException is IOException)
            {
                l_ret.exceptionCategory = GDBCommon.ErrorCategoryEnum.ConnectionLost;
            }
            return l_ret;
        }

        private class GDBSplException : GDBException, IGSplException
        {
            public GDBSplException(Exception a_inner)
                : base(21370163, 21300230, GDBCommon.DatabaseType.MariaDB, a_inner)
            {
            }

            public GSplError SplError
            {
                // Built on every read from the server number and message, with the SQL command as
                // the location. SqlErrNumber fills both the code and the SQL error.
                get { return new GSplError(SqlErrNumber, SqlErrText, SqlCommand, SqlErrNumber); }
            }
        }
    }

    public interface IGSplException
    {
        GSplError SplError { get; }
    }

    /// <summary>Chyba vyvolaná uloženou procedurou.</summary>
    public class GSplError
    {
        public GSplError(int a_err_code, string a_txt_err, string a_lok_err, int a_sql_err)
        {
            ErrCode = a_err_code;
            TxtErr = a_txt_err;
            LokErr = a_lok_err;
            SqlErr = a_sql_err;
        }

        public int ErrCode { get; }
        public string TxtErr { get; }
        public string LokErr { get; }
        public int SqlErr { get; }
    }
}
