/*
 * Integration tests run ADT scripts through the script engine against a database from
 * DbTests.Connect, then check the rows that the logging and persistence helpers wrote. Each test
 * that opens a database first deletes and commits rows that earlier runs left under its own keys.
 * It then acts, checks mostly with SELECT COUNT queries, and disconnects. Sql sends positional "?"
 * parameters through a GDbTypeList. Logged builds an engine through ReaderTests.Engine and wires
 * its callbacks to an AdtDbLogHelper. One test points the event log at a temp file through an
 * environment variable and reads that file back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telvovio.GdtSupport.Client.GdtExtSupportService;
using Telvovio.GdtSupport.Interface;
using Telvovio.General;
using Telvovio.Support.AdtScriptEngine;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Each extra argument is added to the list in the order given, so the arguments must match
        /// the "?" placeholders one to one; a call with none, as in the LIKE deletes, adds no
        /// parameters.
        /// </summary>
        private static void Sql(GDatabase a_db, string a_sql, params object[] a_params)
        {
            GDbTypeList l_params = new GDbTypeList();
            foreach (object l_param in a_params)
            {
                l_params.Add(l_param);
            }
            a_db.SQL.Execute(a_sql, l_params.ToArray());
        }

        /// <summary>
        /// The main script is stored in memory under a path of 1 + 300 + 9 = 310 characters, so
        /// every logged command carries that long file name. Errors go to the Quiet callback, and
        /// every display request gets the answer ignoruj, so Run needs no user input when a command
        /// fails.
        /// </summary>
        private static GAdtScriptEngine Logged(AdtDbLogHelper a_log, string a_script)
        {
            // the script's path is longer than 254 characters
            GAdtScriptEngine l_engine = ReaderTests.Engine(a_script, new GAdtScriptSourceManagerMemory(new Dictionary<string, string> { { "/" + new string('d', 300) + "/main.adt", a_script } }));
            l_engine.DbConnect("adt", "adt", "adt");
            l_engine.AfterCommandExecuted = a_log.AfterCommandExecuted;
            l_engine.AfterCommandExecutedWithError = a_log.AfterCommandExecutedWithErrorQuiet;
            l_engine.OnDisplayRequred = r => new GAdtDisplayResponse(GErrorUserResponseEnum.ignoruj);
            return l_engine;
        }

        /// <summary>
        /// Checks one full logged run: the task row, the run row closed by StopLog, one row per
        /// logged command, and the error row of the THROW. A second helper on the same key then
        /// checks reuse and how an unstopped run ends.
        /// </summary>
        [Fact]
        public void AdtDbLogHelper_registers_the_task_and_logs_each_adt_command_of_a_run()
        {
            GDatabase l_db = DbTests.Connect();
            foreach (string l_table in new[] { "ginsgdt", "ginlgdt", "gintgdl" })
            {
                // All three tables are cleared for this key and committed, so each count below
                // starts from zero.
                Sql(l_db, $"DELETE FROM vas.{l_table} WHERE ixs_gdt = ?", "GDEVLOG00001");
            }
            l_db.Commit();
            // The last argument, 77, is the run_id that the ginlgdt assertion matches. That
            // assertion expects orj 'ORJX' and popis '..', not the 'ORJX1' and 'log test' passed
            // here.
            AdtDbLogHelper l_log = new AdtDbLogHelper(l_db, "GDEVLOG00001", 3, "log test", null, "ORJX1", 20, 1, 77);
            // The script has four commands separated by ";;", and the third throws with message
            // 'x', which the error-row assertion matches on.
            using (GAdtScriptEngine l_engine = Logged(l_log, "--##LET Var.a = 1;;\nSELECT 1 FROM DUAL;;\n--##THROW('x');;\n--##LET Var.b = 2;;"))
            {
                l_engine.Run();
            }
            // StopLog is what gives the run row vysledek_txt 'hotovo' and a non-null dat_stop.
            l_log.StopLog("hotovo");
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginsgdt WHERE ixs_gdt = 'GDEVLOG00001' AND orj = 'ORJX' AND popis = '..'"));
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginlgdt WHERE ixs_gdt = 'GDEVLOG00001' AND run_id = 77 AND vysledek_txt = 'hotovo' AND dat_stop IS NOT NULL"));
            // LENGTH(soubor) > 300 holds only if the 310-character path from Logged is stored
            // whole.
            Assert.Equal(3, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.gintgdl WHERE ixs_gdt = 'GDEVLOG00001' AND LENGTH(soubor) > 300"));
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.gintgdl WHERE ixs_gdt = 'GDEVLOG00001' AND gor_err = 21370152 AND txt_err = 'x' AND radek = 2"));

            // a second run reuses the task and, disposed without StopLog, ends unexpectedly
            System.Threading.Thread.Sleep(1100);
            // The key is the same but the name differs and the third text is null, yet the
            // assertion below still expects exactly one ginsgdt row, so the task row is reused,
            // not duplicated.
            AdtDbLogHelper l_log2 = new AdtDbLogHelper(l_db, "GDEVLOG00001", 3, "other name", null, null, 20, 1, 78);
            l_log2.Dispose();
            // Rollback drops only this connection's uncommitted work; the next two counts still
            // expect the task row and run 78 ended with 'Ukončeno neočekávaně.', so they check
            // rows that outlast it.
            l_db.Rollback();
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginsgdt WHERE ixs_gdt = 'GDEVLOG00001'"));
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginlgdt WHERE ixs_gdt = 'GDEVLOG00001' AND run_id = 78 AND vysledek_txt = 'Ukončeno neočekávaně.'"));
            l_db.Disconnect(true);
        }

        /// <summary>
        /// The real key is paired with 10 and the empty key with 20. Each case therefore differs
        /// from the first test's logged setup in one respect, and neither may leave command rows.
        /// </summary>
        [Fact]
        public void AdtDbLogHelper_logs_no_commands_for_type_10_or_without_a_task_and_needs_a_prepared_database()
        {
            GDatabase l_db = DbTests.Connect();
            Sql(l_db, "DELETE FROM vas.gintgdl WHERE ixs_gdt = ?", "GDEVLOG00010");
            Sql(l_db, "DELETE FROM vas.ginlgdt WHERE ixs_gdt = ?", "GDEVLOG00010");
            l_db.Commit();
            foreach (string l_ixs in new[] { "GDEVLOG00010", "" })
            {
                AdtDbLogHelper l_log = new AdtDbLogHelper(l_db, l_ixs, 1, "x", "x", "x", l_ixs == "" ? 20 : 10, 1, 1);
                using (GAdtScriptEngine l_engine = Logged(l_log, "--##LET Var.a = 1;;"))
                {
                    l_engine.Run();
                }
            }
            Assert.Equal(0, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.gintgdl WHERE ixs_gdt IN ('GDEVLOG00010', '')"));
            // The type-10 task still gets its run row; only its command rows are missing.
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginlgdt WHERE ixs_gdt = 'GDEVLOG00010'"));
            l_db.Disconnect(true);
            // Building the helper over new GDatabase(null) must throw GAdtInternalException, and
            // the test pins its AdtErrNumber.
            Assert.Equal(21370064, Assert.Throws<GAdtInternalException>(() => new AdtDbLogHelper(new GDatabase(null), "X", 1, "x", "x", "x", 1, 1, 1)).AdtErrNumber);
        }

        [Fact]
        public void AdtEventLogHelper_writes_adt_commands_with_a_profile_to_the_event_log()
        {
            string l_file = Path.Combine(EngineTests.TempDir(), "events.txt");
            // Set before any logging and cleared in finally, so the redirect cannot leak into
            // other tests in the same process.
            Environment.SetEnvironmentVariable("ADT_EVENTLOG_FILE", l_file);
            try
            {
                AdtEventLogHelper l_log = new AdtEventLogHelper();
                // The unconnected run comes first and the connected run second. The assertions
                // expect entries only from the connected one, each as "ADT adt", a tab, the level,
                // a tab and the command text.
                foreach (bool l_connect in new[] { false, true })
                {
                    GAdtScriptEngine l_engine = ReaderTests.Engine(l_connect ? "--##LET Var.a = 'with profile';;\n--##THROW('bad');;" : "--##LET Var.a = 'no profile';;");
                    if (l_connect)
                    {
                        l_engine.DbConnect("adt", "adt", "adt");
                    }
                    l_engine.AfterCommandExecuted = l_log.AfterCommandExecuted;
                    l_engine.AfterCommandExecutedWithError = l_log.AfterCommandExecutedWithErrorQuiet;
                    l_engine.OnDisplayRequred = r => new GAdtDisplayResponse(GErrorUserResponseEnum.ignoruj);
                    l_engine.Run();
                    l_engine.Dispose();
                }
                string l_text = File.ReadAllText(l_file);
                Assert.Contains("ADT adt\tInformation\t--##LET Var.a = 'with profile'", l_text);
                Assert.Contains("ADT adt\tError\t--##THROW('bad')", l_text);
                Assert.Contains("Error number: 21370152", l_text);
                Assert.DoesNotContain("no profile", l_text);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADT_EVENTLOG_FILE", null);
            }
        }

        /// <summary>
        /// Saves six adl records under different lookups and checks the expected task, retention
        /// days, mail and licence of each. Re-saving adl_1_ADLTASK with a new blob must leave a
        /// single row holding 0x0203.
        /// </summary>
        [Fact]
        public void GGdeladlHelper_saves_the_adl_once_with_its_retention_and_replaces_the_blob()
        {
            GDatabase l_db = DbTests.Connect();
            Sql(l_db, "DELETE FROM vas.gdeladl WHERE adl LIKE 'adl_%'");
            Sql(l_db, "DELETE FROM vas.ginsgdt WHERE ixs_gdt LIKE 'GDEVADL%'");
            Sql(l_db, "DELETE FROM vas.ginlgde WHERE run_id = 901");
            Sql(l_db, "DELETE FROM vas.ginctyg WHERE typ_gdt = 7");
            Sql(l_db, "DELETE FROM vas.ginsfun WHERE fc = 'FADL'");
            // Task GDEVADL00001 carries its own retention of 30 and orj FADL. FADL is linked
            // through ginsfun to the mail that the adl_1 assertion expects.
            Sql(l_db, "INSERT INTO vas.ginsgdt (ixs_gdt, nazev, typ_gdt, dnu_exs_adl, orj) VALUES (?, ?, ?, ?, ?)", "GDEVADL00001", "ADLTASK", 20, 30, "FADL");
            Sql(l_db, "INSERT INTO vas.ginsgdt (ixs_gdt, nazev, typ_gdt) VALUES (?, ?, ?)", "GDEVADL00002", "TYP7", 7);
            Sql(l_db, "INSERT INTO vas.ginsgdt (ixs_gdt, nazev, typ_gdt) VALUES (?, ?, ?)", "GDEVADL00050", "TYP50", 50);
            Sql(l_db, "INSERT INTO vas.ginsgdt (ixs_gdt, nazev, typ_gdt) VALUES (?, ?, ?)", "GDEVADL00010", "TYP10", 10);
            Sql(l_db, "INSERT INTO vas.ginsgdt (ixs_gdt, nazev, typ_gdt) VALUES (?, ?, ?)", "GDEVADL00099", "TYP99", 99);
            Sql(l_db, "INSERT INTO vas.ginctyg (typ_gdt, dnu_exs_adl) VALUES (?, ?)", 7, 60);
            // Run 901 maps to GDEVADL00002, whose type 7 has 60 days in ginctyg. So adl_3 is
            // expected under task 00002 with 60 days, even though its name ends in GDEVADL00001,
            // whose retention is 30.
            Sql(l_db, "INSERT INTO vas.ginlgde (run_id, ixs_gdt) VALUES (?, ?)", 901, "GDEVADL00002");
            Sql(l_db, "INSERT INTO vas.ginsfun (fc, mail) VALUES (?, ?)", "FADL", "a@b.cz");
            l_db.Commit();

            GDbInfoDto l_info = new GDbInfoDto { db_guid = "guid1", lic = "L1" };
            GGdeladlHelper.Save(l_db, l_info, "adl_1_ADLTASK", new byte[] { 1 });
            GGdeladlHelper.Save(l_db, l_info, "adl_2_GDEVADL00099", null);
            GGdeladlHelper.Save(l_db, new GDbInfoDto { db_guid = "guid1", run_id = 901 }, "adl_3_GDEVADL00001", null);
            GGdeladlHelper.Save(l_db, l_info, "adl_4_TYP50", null);
            GGdeladlHelper.Save(l_db, l_info, "adl_5_TYP10", null);
            // With a null info, the assertion expects db_guid 'xxxxxxxxxxxx', no expiry date and
            // no task.
            GGdeladlHelper.Save(l_db, null, "adl_6", null);
            GGdeladlHelper.Save(l_db, l_info, "adl_1_ADLTASK", new byte[] { 2, 3 });

            // Retention is checked as whole days from dat_start to dat_exs. The expected values
            // are 150 for type 99, 14 for type 50 and 1000 for type 10.
            string l_days = "DATEDIFF(dat_exs, dat_start)";
            Assert.Equal(1, l_db.SQL.SelectCount($"SELECT COUNT(*) FROM vas.gdeladl WHERE adl = 'adl_1_ADLTASK' AND ixs_gdt = 'GDEVADL00001' AND {l_days} = 30 AND mail_response = 'a@b.cz' AND lic = 'L1' AND kopie = x'0203'"));
            Assert.Equal(1, l_db.SQL.SelectCount($"SELECT COUNT(*) FROM vas.gdeladl WHERE adl = 'adl_2_GDEVADL00099' AND {l_days} = 150"));
            Assert.Equal(1, l_db.SQL.SelectCount($"SELECT COUNT(*) FROM vas.gdeladl WHERE adl = 'adl_3_GDEVADL00001' AND ixs_gdt = 'GDEVADL00002' AND run_id = 901 AND {l_days} = 60"));
            Assert.Equal(1, l_db.SQL.SelectCount($"SELECT COUNT(*) FROM vas.gdeladl WHERE adl = 'adl_4_TYP50' AND {l_days} = 14"));
            Assert.Equal(1, l_db.SQL.SelectCount($"SELECT COUNT(*) FROM vas.gdeladl WHERE adl = 'adl_5_TYP10' AND {l_days} = 1000"));
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.gdeladl WHERE adl = 'adl_6' AND db_guid = 'xxxxxxxxxxxx' AND dat_exs IS NULL AND ixs_gdt IS NULL"));
            l_db.Disconnect(true);
        }

        /// <summary>
        /// Checks that Save inserts a ginlgdv row, updates it on later calls, and creates the
        /// ginlgdt row with verze 4. It then checks that Load fills a DTO from resp_id, from
        /// ixs_gdt with dat_start, or from run_id.
        /// </summary>
        [Fact]
        public void GGinlgdvHelper_inserts_then_updates_and_loads_a_response()
        {
            GDatabase l_db = DbTests.Connect();
            Sql(l_db, "DELETE FROM vas.ginlgdv WHERE db_guid = 'guid2'");
            Sql(l_db, "DELETE FROM vas.ginlgdt WHERE ixs_gdt = 'GDEVLGDV0001'");
            l_db.Commit();
            DateTime l_start = new DateTime(2026, 3, 4, 5, 6, 7);
            GDbInfoDto l_info = new GDbInfoDto { db_guid = "guid2", lic = "L2", pc_name = "pc", user_name = "me" };
            GGinlgdvDto l_dto = new GGinlgdvDto { resp_id = "R1", ixs_gdt = "GDEVLGDV0001", dat_start = l_start, verze = 4, run_id = 55, resp_stat = 1, popis = "p", popis_rtf = new byte[] { 9 } };
            GGinlgdvHelper.Save(l_db, l_info, l_dto);
            l_dto.resp_stat = 2;
            GGinlgdvHelper.Save(l_db, l_info, l_dto);
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginlgdv WHERE resp_id = 'R1' AND resp_stat = 2 AND popis_rtf = x'09' AND run_id = 55"));
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginlgdt WHERE ixs_gdt = 'GDEVLGDV0001' AND verze = 4"));
            // This call passes resp_id R9 and a start one day later, yet the only guid2 row keeps
            // resp_id R1 and takes stat 3 and popis 'q', so the update is not matched by resp_id
            // alone.
            GGinlgdvHelper.Save(l_db, l_info, new GGinlgdvDto { resp_id = "R9", ixs_gdt = "GDEVLGDV0001", dat_start = l_start.AddDays(1), verze = 4, run_id = 55, resp_stat = 3, popis = "q", popis_rtf = new byte[] { 8 } });
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginlgdv WHERE db_guid = 'guid2'"));
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM vas.ginlgdv WHERE resp_id = 'R1' AND resp_stat = 3 AND popis = 'q'"));

            GGinlgdvDto l_by_resp = new GGinlgdvDto { resp_id = "R1" };
            GGinlgdvHelper.Load(l_db, l_info, l_by_resp);
            // dat_start is expected to stay at l_start, the value from the first Save, not the
            // later start passed by the third call.
            Assert.Equal(new object[] { 3, "GDEVLGDV0001", 4, l_start }, new object[] { l_by_resp.resp_stat, l_by_resp.ixs_gdt, l_by_resp.verze, l_by_resp.dat_start });
            GGinlgdvDto l_by_start = new GGinlgdvDto { ixs_gdt = "GDEVLGDV0001", dat_start = l_start };
            GGinlgdvHelper.Load(l_db, l_info, l_by_start);
            Assert.Equal("R1", l_by_start.resp_id);
            Assert.Equal(new byte[] { 8 }, l_by_start.popis_rtf);
            GGinlgdvDto l_by_run = new GGinlgdvDto { run_id = 55 };
            GGinlgdvHelper.Load(l_db, l_info, l_by_run);
            Assert.Equal("R1", l_by_run.resp_id);
            Assert.Equal(l_start, l_by_run.dat_start);
            l_db.Disconnect(true);
        }
    }
}
