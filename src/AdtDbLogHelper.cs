/*
 * Records each run of a script in database tables. The constructor works on a clone of a prepared
 * database and takes the database server's current time as the run start. It makes sure a ginsgdt
 * definition row exists for the ixs_gdt key, then inserts a ginlgdt run row whose stop time is
 * left open. While the run goes on, AfterCommandExecuted and AfterCommandExecutedWithErrorQuiet
 * each add one gintgdl row per adt command, serialized on a static lock shared by every instance.
 * StopLog, or failing that Dispose, closes the run row by ixs_gdt and start time, then
 * disconnects.
 */
using System;
using Telvovio.Support.Database;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtScriptEngine
{
    public class AdtDbLogHelper : IDisposable
    {
        /// <summary>
        /// Written into the run_id column of the ginlgdt run row and not used after that.
        /// </summary>
        private int? _run_id = null;

        public DateTime? dat_start
        {
            get { return _dat_start; }
        }
        /// <summary>
        /// Set once in the constructor from the database clock. Together with _ixs_gdt it is the
        /// key that StopLog and Dispose use to find the run row, and it is stamped on every gintgdl
        /// row.
        /// </summary>
        private DateTime? _dat_start = null;
        private GDatabase _database = null;
        private string _ixs_gdt = null;
        private string _nazev = "";
        private string _popis = "";
        private string _orj = "";
        /// <summary>
        /// Cleared when a_typ_gdt is 10, when ixs_gdt is blank, or when the constructor's inserts
        /// throw. While it is false, both Write methods do nothing.
        /// </summary>
        private bool _logovat = true;
        private int _verze;
        private int _typ_gdt;
        private int _priorita_gdt;
        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// a_ixs_zmp is only written to zmenu_prov, and only when a new definition row is inserted.
        /// </summary>
        public AdtDbLogHelper(GDatabase a_database, string a_ixs_gdt, int a_verze, string a_nazev, string a_popis, string a_orj, int a_typ_gdt, int a_priorita_gdt, int a_run_id, string a_ixs_zmp="0000SZ000007")
        {
            if (a_database.Prepared)
            {
                // Every later query, commit, rollback and disconnect in this class goes through
                // this clone, not through a_database.
                _database = a_database.CloneDatabase(false, null, null, null, null);
                _database.SQL.SetCommandTimeout(0);
            }
            else
            {
                // Thrown before any field is set, so no rows are written.
                throw new GAdtInternalException(21370064, 21300089, null, "AdtDbLogHelper");
            }

            _run_id = a_run_id;
            _ixs_gdt = a_ixs_gdt;
            _verze = a_verze;

            // A blank name becomes "..", and a name longer than 254 characters keeps only its
            // first 254; popis below follows the same rule.
            if (string.IsNullOrWhiteSpace(a_nazev))
            {
                a_nazev = "..";
            }
            if (a_nazev.Length > 254)
            {
                _nazev = a_nazev.Substring(0, 254);
            }
            else
            {
                _nazev = a_nazev;
            }

            if (string.IsNullOrWhiteSpace(a_popis))
            {
                a_popis = "..";
            }
            if (a_popis.Length > 254)
            {
                _popis = a_popis.Substring(0, 254);
            }
            else
            {
                _popis = a_popis;
            }

            if (string.IsNullOrWhiteSpace(a_orj))
            {
                a_orj = "..";
            }
            // The orj code is cut to four characters, so "ABCDEF" is stored as "ABCD".
            if (a_orj.Length > 4)
            {
                _orj = a_orj.Substring(0, 4);
            }
            else
            {
                _orj = a_orj;
            }

            _typ_gdt = a_typ_gdt;
            _priorita_gdt = a_priorita_gdt;

            // With type 10 the definition and run rows are still inserted below when ixs_gdt is
            // set. Only the clone is disconnected afterwards, and command rows are skipped.
            if (_typ_gdt == 10)
            {
                _logovat = false;
            }


            GDateTime l_dat_start = new GDateTime();
            // Reads the server's clock through a dummy-table select, so the start time and later
            // Sysdate stop times come from the same clock.
            _database.SQL.SelectImmediate(string.Format("SELECT {0} " + _database.DBConst.FromDummy, _database.DBConst.Sysdate), new IGDbType[] { }, l_dat_start);
            _dat_start = (DateTime?)l_dat_start;

            // With a blank key no rows are written at all.
            if (string.IsNullOrWhiteSpace(_ixs_gdt))
            {
                _logovat = false;
            }
            else
            {
                try
                {
                    // The definition row is inserted only when none exists for this key. An
                    // existing row keeps its old name, description and version. In a new row,
                    // dat_od, dat_do and dat_zmena are all set to the run start.
                    if (_database.SQL.SelectCount("SELECT Count(*) FROM vas.ginsgdt WHERE ixs_gdt = ?", new GString(_ixs_gdt)) == 0)
                    {
                        _database.SQL.Execute(@"INSERT INTO vas.ginsgdt ( ixs_gdt, nazev, popis, orj, dat_od, dat_do, aktivita, dat_zmena, zmenu_prov, verze, typ_gdt, priorita_gdt ) 
                                    VALUES (  ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? ) ",
                                            new GString(_ixs_gdt),
                                            new GString(_nazev),
                                            new GString(_popis),
                                            new GString(_orj),
                                            new GDateTime(_dat_start),
                                            new GDateTime(_dat_start),
                                            new GInt16(500),
                                            new GDateTime(_dat_start),
                                            new GString(a_ixs_zmp),
                                            new GInt32(_verze),
                                            new GInt16(_typ_gdt),
                                            new GInt16(_priorita_gdt));
                    }
                    // Committed on its own, so a new definition row stays even if the run-row
                    // insert below fails and is rolled back.
                    _database.Commit();

                    // The run row starts with a null dat_stop and a fixed in-progress text.
                    // StopLog or Dispose later replaces both.
                    _database.SQL.Execute(@"INSERT INTO vas.ginlgdt ( ixs_gdt, dat_start, dat_stop, vysledek_txt, verze, run_id ) 
                            VALUES ( ?, ?, ?, ?, ?, ? )",
                                            new GString(_ixs_gdt),
                                            new GDateTime(_dat_start),
                                            GDateTime.Null,
                                            new GString("Aktuálně běží"),
                                            new GInt32(_verze),
                                            new GInt32(_run_id));
                    _database.Commit();
                }
                catch
                {
                    // Any failure in either insert is swallowed. The work left uncommitted is
                    // rolled back and logging is switched off.
                    _database.Rollback();
                    _logovat = false;
                }
            }

            if (!_logovat)
            {
                // Disconnecting here makes the Write methods skip, because they need Connected.
                // StopLog still reconnects and attempts its update.
                _database.Disconnect(true);
            }
        }

        /// <summary>
        /// Static and public, so writes from all instances, and from any outside code that takes
        /// this lock, are serialized.
        /// </summary>
        public static object _zamekDbLog = new object();

        /// <summary>
        /// Not locked by itself; AfterCommandExecuted calls it under the lock. Only adt commands
        /// are logged. Commands whose SQL mentions gintgdl in any letter case are skipped, so
        /// inserts into the log table are not themselves logged.
        /// </summary>
        public void WriteLogSuccess(GAdtCommand a_command)
        {
            if (_database.Connected && _logovat)
            {
                if (a_command.command_base_type == GAdtCommand.CommandBaseTypeEnum.adt)
                {
                    if (!((a_command.command_text_sql ?? " ").Contains("gintgdl", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // When start_time is missing, the local clock is used. dat_do is start
                        // plus duration, for example 10:00:00 plus 1.5 s gives 10:00:01.5, and it
                        // stays null when there is no duration.
                        DateTime l_dat_od = a_command.start_time ?? DateTime.Now;
                        DateTime? l_dat_do = l_dat_od;
                        if (a_command.duration == null)
                        {
                            l_dat_do = null;
                        }
                        else
                        {
                            l_dat_do = l_dat_od.Add(a_command.duration.Value);
                        }
                        // Prefers the short log text, then the command text, then "xx", and cuts
                        // the result to 254 characters.
                        string l_prikaz = a_command.command_log_sql_text_small ?? a_command.command_text ?? "xx";
                        if (l_prikaz.Length > 254) { l_prikaz = l_prikaz.Substring(0, 254); }

                        // Allows at most two attempts. After a failure the connection is dropped,
                        // with any error from the drop ignored, then reopened and the insert
                        // retried. If the second attempt also fails, the loop ends and the row is
                        // lost without an error.
                        int l_count = 2;

                        while (l_count > 0)
                        {
                            try
                            {
                                // A success row stores 0 in all three error codes and a single
                                // space as error text.
                                _database.SQL.Execute(@"INSERT INTO vas.gintgdl ( ixs_gdt, dat_start, soubor, radek, dat_od, dat_do, prikaz, gor_err, db_err, isam_err, txt_err) 
                                           VALUES( ?, ?, ?, ?, ?, ?, ?, 0, 0, 0, ' ' )",
                                          new GString(_ixs_gdt),
                                          new GDateTime(_dat_start),
                                          new GString(a_command.script_name),
                                          new GInt32(a_command.from_line),
                                          new GDateTime(l_dat_od),
                                          new GDateTime(l_dat_do),
                                          new GString(l_prikaz));
                                _database.Commit();
                                l_count = 0;
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    _database.SQL.Disconnect();
                                }
                                catch
                                { }
                                _database.SQL.Connect();
                                l_count--;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like WriteLogSuccess, except that the error columns are filled from the command's
        /// error.
        /// </summary>
        public void WriteLogError(GAdtCommand a_command)
        {
            if (_database.Connected && _logovat)
            {
                if (a_command.command_base_type == GAdtCommand.CommandBaseTypeEnum.adt)
                {
                    if (!((a_command.command_text_sql ?? " ").Contains("gintgdl", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        DateTime l_dat_od = a_command.start_time ?? DateTime.Now;
                        DateTime? l_dat_do = l_dat_od;
                        if (a_command.duration == null)
                        {
                            l_dat_do = null;
                        }
                        else
                        {
                            l_dat_do = l_dat_od.Add(a_command.duration.Value);
                        }
                        string l_prikaz = a_command.command_log_sql_text_small ?? a_command.command_text ?? "xx";

                        if (l_prikaz.Length > 254) { l_prikaz = l_prikaz.Substring(0, 254); }
                        int? l_kod_gor_err = null;
                        int? l_kod_db_err = null;
                        int? l_kod_isam_err = null;
                        string l_popis_txt_err = null;
                        // Only a GAdtException supplies gor_err and txt_err. db_err and isam_err
                        // are always written as null, and other exception types leave all four
                        // columns null.
                        GAdtException le = a_command.Error as GAdtException;
                        if (le != null)
                        {
                            l_kod_gor_err = le.AdtErrNumber;
                            l_popis_txt_err = le.AdtErrText;
                        }

                        int l_count = 2;
                        while (l_count > 0)
                        {
                            try
                            {
                                _database.SQL.Execute(@"INSERT INTO vas.gintgdl ( ixs_gdt, dat_start, soubor, radek, dat_od, dat_do, prikaz, gor_err, db_err, isam_err, txt_err) 
                                        VALUES( ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? )",
                                            new GString(_ixs_gdt),
                                            new GDateTime(_dat_start),
                                            new GString(a_command.script_name),
                                            new GInt32(a_command.from_line),
                                            new GDateTime(l_dat_od),
                                            new GDateTime(l_dat_do),
                                            new GString(l_prikaz),
                                            new GInt32(l_kod_gor_err),
                                            new GInt32(l_kod_db_err),
                                            new GInt32(l_kod_isam_err),
                                            new GString(l_popis_txt_err));
                                _database.Commit();
                                l_count = 0;
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    _database.SQL.Disconnect();
                                }
                                catch
                                { }
                                _database.SQL.Connect();
                                l_count--;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the shared lock and reopens the clone if it was disconnected, as it is when
        /// logging was turned off. The result text is cut to 254 characters. A failed update is
        /// rolled back and swallowed. The finally block disconnects on both return paths.
        /// </summary>
        public void StopLog(string a_vysledek_txt)
        {
            lock (_zamekDbLog)
            {
                if (!_database.Connected)
                {
                    _database.Connect();
                }

                if (_database.Connected)
                {
                    string l_text = a_vysledek_txt;
                    if (l_text.Length > 254) { l_text = l_text.Substring(0, 254); }
                    try
                    {
                        // The stop time comes from the database's Sysdate, and the row is matched
                        // by ixs_gdt plus the exact start time read in the constructor.
                        _database.SQL.Execute(string.Format(@"UPDATE vas.ginlgdt SET dat_stop = {0}, vysledek_txt = ? WHERE ixs_gdt = ? AND dat_start = ? ", _database.DBConst.Sysdate),
                                              new GString(l_text),
                                              new GString(_ixs_gdt),
                                              new GDateTime(_dat_start));
                        _database.Commit();
                        return;
                    }
                    catch
                    {
                        _database.Rollback();
                        return;
                    }
                    finally
                    {
                        _database.Disconnect(true);
                    }


                }
            }
        }

        /// <summary>
        /// Entry point after a successful command: takes the shared lock around WriteLogSuccess.
        /// </summary>
        public void AfterCommandExecuted(GAdtCommand a_command)
        {
            lock (_zamekDbLog)
            {
                WriteLogSuccess(a_command);
            }
        }


        /// <summary>
        /// Entry point after a failed command: takes the shared lock around WriteLogError.
        /// </summary>
        public void AfterCommandExecutedWithErrorQuiet(GAdtCommand a_command)
        {
            lock (_zamekDbLog)
            {
                WriteLogError(a_command);
            }
        }


        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    lock (_zamekDbLog)
                    {
                        // Runs only while the clone is still connected, which is the case when
                        // StopLog was never called on a logging instance. The run row then gets a
                        // fixed closing text. This update has no try block, so an error here
                        // leaves disposedValue unset.
                        if (_database.Connected)
                        {
                            _database.SQL.Execute(string.Format(@"UPDATE vas.ginlgdt SET dat_stop = {0}, vysledek_txt = 'Ukončeno neočekávaně.' WHERE ixs_gdt = ? AND dat_start = ? ", _database.DBConst.Sysdate),
                                              new GString(_ixs_gdt),
                                              new GDateTime(_dat_start));
                            _database.Commit();
                            _database.Disconnect(true);
                        }
                    }
                }

                disposedValue = true;
            }
        }
        
        /// <summary>
        /// The only caller of Dispose(bool); there is no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
