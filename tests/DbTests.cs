/*
 * Runs the script engine and the database layer against a live MariaDB server. Connect opens a
 * GDatabase on the test profile, Connected gives a script engine its own connection, and Count
 * reads through a fresh session, so it sees only committed rows. The tests build scripts whose
 * commands end with ';;', run them whole or step by step, then check script variables, written
 * files and table contents. Several tests create and drop their own tables, so the expected counts
 * depend on which session committed what.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Telvovio.General;
using Telvovio.Support.AdtScriptEngine;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Tests
{
    /// <summary>Tests against the MariaDB that tests/run.sh starts (profile adt, user adt/adt).</summary>
    public class DbTests
    {
        internal static GDatabase Connect()
        {
            // Profile, login and password are all 'adt'; the password goes in wrapped as an
            // IPasswordSecret.
            GDatabase l_db = new GDatabase(GDbSetup.FromProfile("adt", "adt", new GSecureString("adt")));
            l_db.Connect();
            return l_db;
        }

        internal static GAdtScriptEngine Connected(string a_script)
        {
            GAdtScriptEngine l_engine = ReaderTests.Engine(a_script);
            // DbConnect is also called with a plain string password here, next to the
            // GSecureString call in the connection test.
            l_engine.DbConnect("adt", "adt", "adt");
            return l_engine;
        }

        /// <summary>
        /// A separate short-lived connection, so uncommitted work of the session under test is not
        /// counted. It disconnects in finally, even when the query throws.
        /// </summary>
        private static int Count(string a_sql)
        {
            GDatabase l_db = Connect();
            try
            {
                return l_db.SQL.SelectCount(a_sql);
            }
            finally
            {
                l_db.Disconnect(true);
            }
        }

        [Fact]
        public void DbConnect_connects_and_reports_a_wrong_password_or_profile()
        {
            GAdtScriptEngine l_engine = ReaderTests.Engine("SELECT 1;;");
            string l_changed = null;
            // The callback receives profile and login, so a successful connect is expected to
            // report 'adt/adt'.
            l_engine.AfterDatabaseChanged = (p, l) => l_changed = p + "/" + l;
            Assert.True(l_engine.DbConnect("adt", "adt", new GSecureString("adt")));
            Assert.True(l_engine.Database.Connected);
            Assert.Equal("adt/adt", l_changed);
            Assert.Equal("adt", l_engine.AdtEvalEng.GetVar("Var.profile"));
            // A wrong password surfaces as GDBException carrying the server's error number, here
            // the one the test expects for a refused login.
            Assert.Equal(1045, Assert.Throws<GDBException>(() => l_engine.DbConnect("adt", "adt", "wrong")).SqlErrNumber);
            // An unknown profile fails before any login, and the message names the profile.
            Assert.Contains("nope", Assert.Throws<GAdtInvalidArgumentException>(() => l_engine.DbConnect("nope", "adt", "adt")).Message);
            // The two failed attempts leave the earlier connection in place.
            Assert.True(l_engine.Database.Connected);
            l_engine.Dispose();
        }

        [Fact]
        public void GAdt_Run_uses_the_external_database()
        {
            GDatabase l_db = Connect();
            l_db.SQL.Execute("CREATE TABLE IF NOT EXISTS ext_t (a INT)");
            l_db.SQL.Execute("DELETE FROM ext_t");
            // The script runs on the caller's connection; the parameter 'a' becomes Var.a.
            GAdt.Run("INSERT INTO ext_t VALUES (:Var.a);;", new Dictionary<string, object> { { "a", 3 } }, l_db);
            // The same session sees the uncommitted row. The named parameter :a is bound from the
            // anonymous object, and DbSelectCount returns the single value, SUM = 3.
            Assert.Equal(3, l_db.DbSelectCount(0, "SELECT SUM(a) FROM ext_t WHERE a = :a", new { a = 3 }));
            l_db.Disconnect(true);
            // Disconnect(true) drops the uncommitted insert, so a fresh session counts 0.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM ext_t"));
        }

        [Fact]
        public void Sql_statements_run_with_binds_literals_and_set_the_sql_variables()
        {
            // Exercises a trailing '--' comment before ';;', a doubled quote and a '?' inside a
            // literal, a bind of a computed value through :VAL.(...), and a statement with no bind
            // at all.
            GAdtScriptEngine l_engine = Connected(
                "DROP TABLE IF EXISTS sql_t;;\nCREATE TABLE sql_t (a INT, b VARCHAR(20)) -- a comment\n;;\nbegin work;;\n" +
                "--##LET Var.x = 2;;\nINSERT INTO sql_t VALUES (:Var.x, 'it''s a ?');;\nINSERT INTO sql_t VALUES (:VAL.(Var.x + 1), \"dq\");;\n" +
                "UPDATE sql_t SET b = 'u' WHERE a > 0;;\n--##LET Var.upd = Var.sqlnrows;;\nDELETE FROM sql_t WHERE a = 3;;\n" +
                "--##LET Var.b = (SELECT b FROM sql_t WHERE a = :Var.x);;\nSHOW TABLES;;");
            l_engine.Run();
            // Rows 2 and 3 both satisfy a > 0, so the UPDATE reports 2 rows in Var.sqlnrows.
            Assert.Equal(2, l_engine.AdtEvalEng.GetVar("Var.upd"));
            Assert.Equal("u", l_engine.AdtEvalEng.GetVar("Var.b"));
            Assert.Equal(0, l_engine.AdtEvalEng.GetVar("Var.sqlcode"));
            // The last command is recorded without its ';;' terminator.
            Assert.Equal("SHOW TABLES", l_engine.AdtEvalEng.GetVar("Var.last_sql_cmd"));
            l_engine.Dispose();

            // The table left by the first engine is reused, and Var.x is set from outside before
            // the run.
            l_engine = Connected("INSERT INTO sql_t VALUES (:Var.x, 'it''s a ?');;\n--##LET Var.b = (SELECT b FROM sql_t WHERE a = :Var.x);;\nSELECT * FROM nosuch;;");
            l_engine.AdtEvalEng.SetVar("Var.x", 9);
            // The failing SELECT ends Run with the server's error number, and it also fills
            // Var.sqlcode and Var.sqlerrtext.
            GAdtSqlCommandException l_ex = Assert.Throws<GAdtSqlCommandException>(() => l_engine.Run());
            Assert.Equal(1146, l_ex.SqlErrNumber);
            // The '?' inside the literal stayed text: only :Var.x was bound.
            Assert.Equal("it's a ?", l_engine.AdtEvalEng.GetVar("Var.b"));
            Assert.Equal(1146, l_engine.AdtEvalEng.GetVar("Var.sqlcode"));
            Assert.Contains("nosuch", (string)l_engine.AdtEvalEng.GetVar("Var.sqlerrtext"));
            l_engine.Dispose();
        }

        [Fact]
        public void Select_prints_rows_and_let_fills_targets_rows_and_lists()
        {
            string l_out = Path.Combine(EngineTests.TempDir(), "out.txt");
            GAdtScriptEngine l_engine = Connected(
                "DROP TABLE IF EXISTS sel_t;;\nCREATE TABLE sel_t (a INT, b VARCHAR(5));;\nINSERT INTO sel_t VALUES (1, 'x'), (2, NULL);;\n" +
                "SELECT a, b FROM sel_t ORDER BY a;;\n--##LET Var.a, Var.b = (SELECT a, b FROM sel_t WHERE a = 1);;\n" +
                "--##DEFINE Var.r eGAdtDataRow;;\n--##LET Var.r = (SELECT a, b FROM sel_t WHERE a = 2);;\n--##LET Var.ra = Var.r.a;;\n" +
                "--##LET Var.l = List_From_Select(SELECT a FROM sel_t ORDER BY a);;\n--##LET Var.n = (SELECT a FROM sel_t WHERE a = 5);;");
            l_engine.AdtEvalEng.SetVar("Var.out_file", l_out);
            l_engine.Run();
            // A SELECT with no target prints each row to Var.out_file, each value followed by
            // ';;', and NULL as nothing.
            Assert.Equal("1;;x" + Environment.NewLine + "2;;" + Environment.NewLine, File.ReadAllText(l_out));
            // A LET over a query with no row leaves null and sets Var.sqlcode to 100. The row
            // variable exposes its columns by name, as in Var.r.a.
            Assert.Equal(new object[] { 1, "x", 2, null, 100 }, Array.ConvertAll(new[] { "a", "b", "ra", "n", "sqlcode" }, n => l_engine.AdtEvalEng.GetVar("Var." + n)));
            // List_From_Select gathers one column of all rows into a list.
            Assert.Equal(new List<object> { 1, 2 }, l_engine.AdtEvalEng.GetVar("Var.l"));
            l_engine.Dispose();
        }

        [Fact]
        public void Commit_rollback_and_reconnect_bound_the_transaction()
        {
            GAdtScriptEngine l_engine = Connected(
                "DROP TABLE IF EXISTS tx_t;;\nCREATE TABLE tx_t (a INT);;\nINSERT INTO tx_t VALUES (1);;\nbegin work;;\nROLLBACK;;\n" +
                "INSERT INTO tx_t VALUES (2);;\n--##COMMIT\nINSERT INTO tx_t VALUES (3);;\n--##ROLLBACK\nINSERT INTO tx_t VALUES (4);;\nCOMMIT;;\n" +
                "INSERT INTO tx_t VALUES (5);;\n--##RECONNECT\nINSERT INTO tx_t VALUES (6);;");
            // A sum of 6 fits rows 2 and 4, each followed by a commit. Row 1 falls to ROLLBACK, 3
            // to --##ROLLBACK, 5 to --##RECONNECT, and 6 is never committed before Dispose.
            l_engine.Run();
            l_engine.Dispose();
            Assert.Equal(6, Count("SELECT SUM(a) FROM tx_t"));
        }

        [Fact]
        public void Unload_and_output_write_rows_that_load_reads_back()
        {
            string l_dir = EngineTests.TempDir();
            GAdtScriptEngine l_engine = Connected(
                "DROP TABLE IF EXISTS unl_t;;\nCREATE TABLE unl_t (a INT, b VARCHAR(20), d DATE, f BOOLEAN, v VARBINARY(4));;\n" +
                "INSERT INTO unl_t VALUES (1, 'x;y\\\\z', '2026-01-02', TRUE, X'0A3B'), (2, NULL, NULL, NULL, NULL);;\n" +
                "UNLOAD TO :VAL.(Var.dir + '/u.unl') SELECT * FROM unl_t ORDER BY a;;\n" +
                "OUTPUT TO :Var.out2 SELECT a FROM unl_t ORDER BY a;;\n" +
                "DELETE FROM unl_t;;\nLOAD FROM Var.unl INSERT INTO unl_t;;\n--##LET Var.n = Var.sqlnrows;;\n" +
                "--##LET Var.chk = (SELECT COUNT(*) FROM unl_t WHERE (a = 1 AND b = 'x;y\\\\z' AND d = '2026-01-02' AND f = 1 AND v = X'0A3B') OR (a = 2 AND b IS NULL AND d IS NULL));;");
            l_engine.AdtEvalEng.SetVar("Var.dir", l_dir);
            l_engine.AdtEvalEng.SetVar("Var.unl", Path.Combine(l_dir, "u.unl"));
            l_engine.AdtEvalEng.SetVar("Var.out2", Path.Combine(l_dir, "u2.unl"));
            l_engine.Run();
            // Each value is followed by ';;'. Inside a value, ';' and '\' are escaped with '\',
            // the boolean is written as 1, binary as '\x' with hex digits, and NULL as empty.
            Assert.Equal("1;;x\\;y\\\\z;;2026-01-02;;1;;\\x0A3B;;\n2;;;;;;;;;;\n", File.ReadAllText(Path.Combine(l_dir, "u.unl")));
            // OUTPUT writes rows in the same layout as UNLOAD; here only column a is selected.
            Assert.Equal("1;;\n2;;\n", File.ReadAllText(Path.Combine(l_dir, "u2.unl")));
            // LOAD reports the rows it inserted through Var.sqlnrows.
            Assert.Equal(2, l_engine.AdtEvalEng.GetVar("Var.n"));
            // COUNT(*) comes back as a long, unlike the INT columns read as int elsewhere.
            Assert.Equal(2L, l_engine.AdtEvalEng.GetVar("Var.chk"));
            l_engine.Dispose();
        }

        [Fact]
        public void Sql_errors_are_caught_ignored_or_stop_the_script()
        {
            // TRY catches the first failure into Var.e. IGNORE(1146) skips that number until
            // IGNORE() clears the list. ERROR IGNORE lets the third failure pass, and ERROR STOP
            // restores stopping.
            GAdtScriptEngine l_engine = Connected(
                "--##TRY\nSELECT * FROM nosuch;;\n--##CATCH(Var.e)\n--##ENDTRY\n--##LET Var.c1 = Var.sqlcode;;\n" +
                "--##IGNORE(1146);;\nSELECT * FROM nosuch;;\n--##IGNORE();;\n--##ERROR IGNORE;;\nSELECT * FROM nosuch;;\n--##ERROR STOP;;\n--##LET Var.end = 1;;");
            l_engine.Run();
            Assert.Equal(1146, l_engine.AdtEvalEng.GetVar("Var.c1"));
            Assert.Contains("nosuch", (string)l_engine.AdtEvalEng.GetVar("Var.e"));
            Assert.Equal(1, l_engine.AdtEvalEng.GetVar("Var.end"));
            l_engine.Dispose();
        }

        [Fact]
        public void An_error_signalled_by_a_procedure_takes_the_spl_branch()
        {
            GDatabase l_db = Connect();
            // SIGNAL raises an error from inside the procedure, so the CALL fails with a user
            // message.
            l_db.SQL.Execute("CREATE OR REPLACE PROCEDURE spl_p() BEGIN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'spl failed'; END");
            l_db.Disconnect(true);
            GAdtScriptEngine l_engine = Connected("CALL spl_p();;\n--##LET Var.after = 1;;");
            string l_text = null;
            // The engine asks the caller about the failure; answering ignoruj lets the script go
            // on to Var.after.
            l_engine.OnDisplayRequred = r => { l_text = r.text; return new GAdtDisplayResponse(GErrorUserResponseEnum.ignoruj); };
            l_engine.Run();
            Assert.Contains("SPL Exception code: 1644", l_text);
            Assert.Contains("spl failed", l_text);
            Assert.Equal(1, l_engine.AdtEvalEng.GetVar("Var.after"));
            l_engine.Dispose();
        }

        [Fact]
        public void A_lost_connection_is_restored_and_the_command_runs_again()
        {
            GAdtScriptEngine l_engine = Connected(
                "DROP TABLE IF EXISTS lost_t;;\nCREATE TABLE lost_t (a INT);;\n--##LET Var.id = (SELECT CONNECTION_ID());;\nINSERT INTO lost_t VALUES (1);;\nCOMMIT;;");
            // Three steps run DROP, CREATE and the LET that stores this session's id.
            l_engine.StepOne(); l_engine.StepOne(); l_engine.StepOne();
            GDatabase l_db = Connect();
            // A second session kills the engine's connection, so the next INSERT meets a dead
            // connection.
            l_db.SQL.Execute("KILL CONNECTION " + l_engine.AdtEvalEng.GetVar("Var.id"));
            l_db.Disconnect(true);
            // Gives the server time to close the killed session before the script resumes.
            Thread.Sleep(200);
            l_engine.Run();
            Assert.True(l_engine.Database.Connected);
            l_engine.Dispose();
            // Exactly one row means the INSERT was repeated once after reconnecting, and then
            // committed.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM lost_t"));

            // A connection lost on every attempt is reported once the reconnects are used up.
            Assert.Equal(1927, Assert.Throws<GAdtSqlCommandException>(() => Connected("KILL CONNECTION_ID();;").Run()).SqlErrNumber);
        }

        [Fact]
        public void Multitask_runs_the_block_on_workers_with_their_own_connections()
        {
            string l_inserts = "";
            for (int i = 1; i <= 20; i++)
            {
                // Values 1 to 20 sum to 210, so that total proves each insert ran once, whichever
                // worker took it.
                l_inserts += $"INSERT INTO mt_t VALUES ({i}, :Var.task_id);;\n";
            }
            GAdtScriptEngine l_engine = Connected(
                "DROP TABLE IF EXISTS mt_t;;\nCREATE TABLE mt_t (a INT, t INT);;\n--##MULTITASK START 3;;\n" + l_inserts + "--##MULTITASK STOP;;\n--##LET Var.after = 1;;");
            l_engine.Run();
            Assert.Equal(1, l_engine.AdtEvalEng.GetVar("Var.after"));
            l_engine.Dispose();
            Assert.Equal(210, Count("SELECT SUM(a) FROM mt_t"));
            // With three workers, Var.task_id is expected to lie between 1 and 3.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM mt_t WHERE t NOT BETWEEN 1 AND 3"));

            l_engine = Connected("--##MULTITASK START 2;;\nINSERT INTO nosuch VALUES (1);;\n--##MULTITASK STOP;;");
            // An error on a worker ends the whole Run with the worker's SQL error number.
            Assert.Equal(1146, Assert.Throws<GAdtSqlCommandException>(() => l_engine.Run()).SqlErrNumber);
            l_engine.Dispose();

            // A command that ends the script ends the block and the run, also with one worker
            // and more commands than the queue holds; a command that cannot be read fails the run.
            l_engine = ReaderTests.Engine("--##MULTITASK START 1;;\n--##KONEC;;\n" + string.Concat(System.Linq.Enumerable.Repeat("--##LET Var.x = 1;;\n", 150)) + "--##MULTITASK STOP;;\n--##LET Var.after = 1;;");
            // KONEC makes Run return false, and the command after the block never runs.
            Assert.False(l_engine.Run());
            Assert.False(l_engine.AdtEvalEng.TestVar("Var.after"));
            l_engine = ReaderTests.Engine("--##MULTITASK START 2;;\n--##LET Var.x = 1;;\n--##FOO 1;;\n--##MULTITASK STOP;;");
            Assert.Throws<GAdtInvalidSyntaxException>(() => l_engine.Run());
        }

        [Fact]
        public void GDatabase_calls_of_the_log_helpers_work_against_the_server()
        {
            // SQL.SetCommandTimeout is set to 5 here. DBConst supplies the server-specific text
            // for the current time and for a select with no table.
            GDatabase l_db = Connect();
            l_db.SQL.SetCommandTimeout(5);
            l_db.SQL.Execute("CREATE TABLE IF NOT EXISTS blob_t (id VARCHAR(5), b LONGBLOB, d DATETIME)");
            l_db.SQL.Execute("DELETE FROM blob_t");
            l_db.Commit();
            l_db.SQL.Execute($"INSERT INTO blob_t VALUES (?, NULL, {l_db.DBConst.Sysdate})", new GString("k"));
            // UpdateBlob binds the byte array to the first '?' and then the remaining parameters
            // in order.
            l_db.SQL.UpdateBlob("UPDATE blob_t SET b = ? WHERE id = ?", new byte[] { 1, 2, 3 }, new IGDbType[] { new GString("k") });
            GBlob l_blob = new GBlob();
            GDateTime l_dat = new GDateTime();
            l_db.SQL.SelectImmediate("SELECT b, d FROM blob_t WHERE id = ?", new IGDbType[] { new GString("k") }, l_blob, l_dat);
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])l_blob);
            // The stored time must be within five minutes of the local clock.
            Assert.True(Math.Abs(((DateTime)l_dat - DateTime.Now).TotalMinutes) < 5);
            GDateTime l_now = new GDateTime();
            l_db.SQL.SelectImmediate($"SELECT {l_db.DBConst.Sysdate} {l_db.DBConst.FromDummy}", new IGDbType[0], l_now);
            Assert.True(l_now.HasValue());
            // Only the :id outside the quotes is bound; the ':id' literal stays text and is
            // unequal to '?'.
            Assert.Equal("k", l_db.DbSelectString(0, "SELECT id FROM blob_t WHERE id = :id AND ':id' <> '?'", new { id = "k" }));

            // The clone is a separate session: it sees no row until l_db commits, then rolls back
            // so that a new transaction reads the committed row.
            GDatabase l_clone = l_db.CloneDatabase(false, null, null, null, null);
            Assert.Equal(0, l_clone.SQL.SelectCount("SELECT COUNT(*) FROM blob_t"));
            l_db.Commit();
            l_clone.Rollback();
            Assert.Equal(1, l_clone.SQL.SelectCount("SELECT COUNT(*) FROM blob_t"));
            l_clone.SQL.Disconnect();
            Assert.False(l_clone.Connected);
            // SQL.Disconnect drops the link but keeps ShouldBeConnected true, unlike
            // GDatabase.Disconnect in the last test.
            Assert.True(l_clone.ShouldBeConnected);
            l_clone.SQL.Connect();
            Assert.True(l_clone.Connected);
            l_clone.Disconnect(true);
            l_db.Disconnect(true);
        }

        [Fact]
        public void Named_parameters_become_positional_outside_literals()
        {
            // Names are replaced by '?' in order of appearance, and parameters follow that order.
            // Single- and double-quoted text is left untouched, and names may contain '_' and
            // digits.
            string l_sql = GDbSql.PrevedJmenneParametry("SELECT ':a', \"?:b\" FROM t WHERE x = :a AND y = :b_1", new { a = 1, b_1 = "z" }, out IGDbType[] l_params);
            Assert.Equal("SELECT ':a', \"?:b\" FROM t WHERE x = ? AND y = ?", l_sql);
            Assert.Equal(new object[] { 1, "z" }, Array.ConvertAll(l_params, p => p.DbValue));
            // A name with no matching property throws ArgumentException.
            Assert.Throws<ArgumentException>(() => GDbSql.PrevedJmenneParametry("SELECT :c", new { a = 1 }, out l_params));
        }

        [Fact]
        public void Driver_errors_carry_the_server_number_and_category()
        {
            GDatabase l_db = Connect();
            GDBException l_ex = Assert.Throws<GDBException>(() => l_db.SQL.Execute("SELEC 1"));
            Assert.Equal(1064, l_ex.SqlErrNumber);
            Assert.Equal(GDBCommon.ErrorCategoryEnum.Other, l_ex.exceptionCategory);
            // The failing statement text is kept on the exception.
            Assert.Equal("SELEC 1", l_ex.SqlCommand);
            l_db.Disconnect(false);
            l_ex = Assert.Throws<GDBException>(() => l_db.SQL.SelectCount("SELECT 1"));
            // A call after Disconnect(false) fails; wrapped in a new GDBException, that failure is
            // classed as ConnectionLost.
            Assert.Equal(GDBCommon.ErrorCategoryEnum.ConnectionLost, new GDBException(1, 2, GDBCommon.DatabaseType.MariaDB, l_ex).exceptionCategory);
            // IsSqlError also looks at inner exceptions.
            Assert.True(GDBException.IsSqlError(new Exception("x", l_ex)));
        }

        [Fact]
        public void Commit_rollback_and_disconnect_end_the_transaction()
        {
            GDatabase l_db = Connect();
            l_db.SQL.Execute("CREATE TABLE IF NOT EXISTS trn_t (a INT)");
            l_db.SQL.Execute("DELETE FROM trn_t");
            l_db.Commit();
            l_db.SQL.Execute("INSERT INTO trn_t VALUES (1)");
            l_db.Rollback();
            l_db.SQL.Execute("INSERT INTO trn_t VALUES (2)");
            l_db.Commit();
            l_db.SQL.Execute("INSERT INTO trn_t VALUES (4)");
            l_db.Disconnect(true);
            Assert.False(l_db.ShouldBeConnected);
            // Row 1 was rolled back, 2 committed and 4 dropped by Disconnect(true), so the sum is
            // 2.
            Assert.Equal(2, Count("SELECT SUM(a) FROM trn_t"));
        }
    }
}
