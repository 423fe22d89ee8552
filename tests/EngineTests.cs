/*
 * Runs ADT scripts through GAdt and GAdtScriptEngine without a database, except where
 * DbTests.Connect is called, and checks results, callbacks and the expression engine. Scripts come
 * as text, as temporary disk files from TempDir, or as embedded resources. Parameters enter as
 * Var.<name>, and values declared by --##ZUDPARAM come back keyed without the 'Var.' prefix.
 * Several tests trace control flow (loops, IF, TRY, include, error prompts) by building a text or
 * a counter and asserting its final value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Telvovio.General;
using Telvovio.Support.AdtEvaluationEngine;
using Telvovio.Support.AdtScriptEngine;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// A null parameter map is replaced by an empty one before GAdt.Run.
        /// </summary>
        private static Dictionary<string, object> Run(string a_script, Dictionary<string, object> a_params = null)
        {
            return GAdt.Run(a_script, a_params ?? new Dictionary<string, object>());
        }

        internal static string TempDir(params string[] a_files)
        {
            string l_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(l_dir);
            // a_files is read as name/content pairs, so an odd count would throw on the missing
            // content.
            for (int i = 0; i < a_files.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(l_dir, a_files[i]), a_files[i + 1]);
            }
            return l_dir;
        }

        [Fact]
        public void GAdt_Run_text_takes_inputs_and_returns_outputs()
        {
            // Var.a comes from the input map as 21. Only the ZUDPARAM variables are returned, and
            // a doubled quote becomes one quote.
            var l_out = Run("--##ZUDPARAM Var.out INT32;;\n--##LET Var.out = Var.a * 2;;\n--##ZUDPARAM Var.q STRING;;\n--##LET Var.q = 'O''Brien';;", new Dictionary<string, object> { { "a", 21 } });
            Assert.Equal(42, l_out["out"]);
            Assert.Equal("O'Brien", l_out["q"]);
        }

        [Fact]
        public void GAdt_Run_and_RunScriptFile_run_a_disk_file_with_an_include_beside_it()
        {
            string l_dir = TempDir("main.adt", "--##ZUDPARAM Var.out INT32;;\n--##LET Var.out = INCLUDE(sub.adt, p=Var.a);;",
                                   "sub.adt", "--##RETURN(Var.p + 1);;");
            string l_file = Path.Combine(l_dir, "main.adt");
            // INCLUDE finds sub.adt beside main.adt and passes p = 5; the RETURN gives 6.
            Assert.Equal(6, GAdt.Run(l_file, null, new Dictionary<string, object> { { "a", 5 } })["out"]);
            Assert.Equal(8, GAdt.RunScriptFile(l_file, null, new Dictionary<string, object> { { "a", 7 } }, null)["out"]);
        }

        [Fact]
        public void GAdt_Run_typed_converts_outputs_by_their_declared_type()
        {
            // Both the input values and the declared output types drive the conversions checked
            // below.
            string l_dir = TempDir("t.adt",
                "--##ZUDPARAM Var.s STRING;;\n--##ZUDPARAM Var.i16 INT16;;\n--##ZUDPARAM Var.m MONEY;;\n--##ZUDPARAM Var.i64 INT64;;\n" +
                "--##ZUDPARAM Var.mf MONEY_F;;\n--##ZUDPARAM Var.b BOOLEAN;;\n--##ZUDPARAM Var.dt DATETIME;;\n--##ZUDPARAM Var.d DATE;;\n" +
                "--##LET Var.s = 'x' + Var.n;;\n--##LET Var.i16 = Var.n;;\n--##LET Var.m = 7;;\n--##LET Var.i64 = 3000000000;;\n" +
                "--##LET Var.mf = 1.25;;\n--##LET Var.b = Var.n > 1;;\n--##LET Var.dt = Var.t;;\n--##LET Var.d = Var.t;;",
                "row.adt", "--##ZUDPARAM Var.r eGAdtDataRow;;\n--##LET Var.r = 1;;",
                "db.adt", "--##ZUDPARAM Var.u INT32;;\n--##ZUDPARAM Var.t STRING;;\n" +
                "--##LET Var.u, Var.t = (SELECT CAST(4 AS UNSIGNED), CAST('01:02:03' AS TIME) FROM DUAL);;");
            DateTime l_t = new DateTime(2026, 1, 2, 3, 4, 5);
            var l_out = GAdt.Run(Path.Combine(l_dir, "t.adt"), null, new Dictionary<string, IGDbType> { { "n", new GInt32(2) }, { "t", new GDateTime(l_t) } }, null);
            Assert.Equal("x2", l_out["s"].DbValue);
            Assert.IsType<GInt16>(l_out["i16"]);
            // A MONEY variable holding the integer 7 comes back as GInt32.
            Assert.IsType<GInt32>(l_out["m"]);
            Assert.Equal(3000000000L, l_out["i64"].DbValue);
            Assert.Equal(1.25m, l_out["mf"].DbValue);
            Assert.Equal(true, l_out["b"].DbValue);
            Assert.Equal(l_t, l_out["dt"].DbValue);
            // A DATE output keeps only the date part of the DATETIME input.
            Assert.Equal(l_t.Date, l_out["d"].DbValue);
            // the driver's own types of MariaDB columns
            GDatabase l_db = DbTests.Connect();
            l_out = GAdt.Run(Path.Combine(l_dir, "db.adt"), l_db, new Dictionary<string, IGDbType>(), null);
            l_db.Disconnect(true);
            // The unsigned cast arrives as 4 and the TIME column as its text, both with the types
            // declared for them.
            Assert.Equal(new object[] { 4, "01:02:03" }, new[] { l_out["u"].DbValue, l_out["t"].DbValue });
            // a declared type that has no conversion ends the call
            GInvalidCastException l_ex = Assert.Throws<GInvalidCastException>(() => GAdt.Run(Path.Combine(l_dir, "row.adt"), null, new Dictionary<string, IGDbType>(), null));
            // eGAdtDataRow has no output conversion, so the call throws with this code.
            Assert.Equal(21370059, l_ex.Code);
        }

        [Fact]
        public void GAdt_Run_typed_refuses_an_output_value_with_no_database_type()
        {
            string l_file = Path.Combine(TempDir("l.adt", "--##ZUDPARAM Var.l VARIANT;;\n--##LET Var.l = 1, 2;;"), "l.adt");
            // A list value has no database type, which fails with its own code.
            Assert.Equal(21370057, Assert.Throws<GInvalidCastException>(() => GAdt.Run(l_file, null, new Dictionary<string, IGDbType>(), null)).Code);
        }

        [Fact]
        public void GAdt_Run_resource_sees_the_revision_of_the_context()
        {
            GGdtContextData l_ctx = new GGdtContextData { revize = "1.2.3.4" };
            var l_typed = GAdt.Run(typeof(EngineTests).Assembly, "Telvovio.Tests", "scripts", "res.adt", null, new Dictionary<string, IGDbType> { { "p", new GString("a") } }, l_ctx);
            Assert.Equal("1.2.3/4/1.2.3.4/a", l_typed["verze"].DbValue);
            var l_plain = GAdt.Run(typeof(EngineTests).Assembly, "Telvovio.Tests", "scripts", "res.adt", new Dictionary<string, object> { { "p", "b" } }, null, l_ctx);
            Assert.EndsWith("/b", (string)l_plain["verze"]);
        }

        [Fact]
        public void AddComputeField_fills_the_target_field_from_each_row_and_the_parameters()
        {
            var l_rows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "a", 1 }, { "b", 2 } }, new Dictionary<string, object> { { "a", 10 }, { "b", 20 } } };
            // Row 1: 1 + 2 * 3 = 7; row 2: 10 + 20 * 3 = 70. The returned 2 matches the longest
            // result as text, '70'. The names used by the expression are listed in order of
            // appearance.
            int l_len = GAdt.AddComputeField(l_rows, "c", "a + b * p", out List<string> l_vars, new Dictionary<string, object> { { "p", 3 } });
            Assert.Equal(new object[] { 7, 70 }, new[] { l_rows[0]["c"], l_rows[1]["c"] });
            Assert.Equal(2, l_len);
            Assert.Equal(new[] { "a", "b", "p" }, l_vars);
            // The new expression reads the field it overwrites; 'x70' gives the 3 returned.
            Assert.Equal(3, GAdt.AddComputeField(l_rows, "c", "'x' + c", null));
            Assert.Equal("x70", l_rows[1]["c"]);
        }

        [Fact]
        public void Run_executes_loops_blocks_try_and_settings()
        {
            var l_out = Run(
                "--##ZUDPARAM Var.txt STRING;;\n--##DEFINE Var.i INT32;;\n--##LET Var.i = 0;;\n--##SET Var.txt = '';;\n" +
                "--##DO_WHILE Var.i < 6 LOOP\n--##LET Var.i = Var.i + 1;;\n" +
                "--##IF Var.i = 2 THEN\n--##CONTINUE\n--##ELSEIF Var.i = 5 THEN\n--##EXIT\n--##ELSE\n--##LET Var.txt = Var.txt + Var.i;;\n--##ENDIF\n--##END_LOOP\n" +
                "--##TRY\n--##THROW('boom');;\n--##LET Var.txt = 'no';;\n--##CATCH(Var.e)\n--##LET Var.txt = Var.txt + '|' + Var.e;;\n--##ENDTRY\n" +
                "--##SEPAR ZNAK1;;\n--##LET Var.txt = Var.txt + '|' + Var.separ_znak;\n--##SEPAR ZNAK2;\n" +
                "--##ERROR NEPIS;;\n--##NEPIS(1, 2);;\n--##IGNORE(3);;\n--##ERROR PIS;;\n" +
                "--##DEFINE Var.row eGAdtDataRow;;\n--##LET Var.row.c = 'r';;\n--##LET Var.p, Var.q = Var.row.c, '!';;\n--##LET Var.txt = Var.txt + Var.p + Var.q;;\n" +
                "--## DefineVar('Var.f', 'STRING');;\n--##KONEC\n--##LET Var.txt = 'after';;");
            // Loop: i = 2 is skipped and i = 5 exits, so the text is '134'. THROW adds '|boom',
            // and after SEPAR ZNAK1, commands ending in one ';' add '|' and Var.separ_znak, ';'.
            // The row field adds 'r!'. KONEC stops the run before 'after'.
            Assert.Equal("134|boom|;r!", l_out["txt"]);
        }

        [Fact]
        public void MainRun_goes_on_only_when_the_ON_ERROR_script_returns_true()
        {
            string l_dir = TempDir("main.adt", "--##ON_ERROR(ALL) INCLUDE handler.adt;;\n--##THROW('x');;",
                                   "handler.adt", "--##RETURN(Var.error_text = 'x');;",
                                   "main2.adt", "--##ON_ERROR(ALL) INCLUDE handler.adt;;\n--##THROW('y');;");
            using (GAdtScriptSourceManagerDisk l_src = new GAdtScriptSourceManagerDisk(Path.Combine(l_dir, "main.adt")))
            using (GAdtScriptEngine l_engine = new GAdtScriptEngine(l_src, l_src.MakeAdtScriptReader(l_src.MainFileScriptName), CancellationToken.None))
            {
                // The handler returns true for 'x', and MainRun ends with false instead of
                // throwing.
                Assert.False(l_engine.MainRun(new GAdtRunContext()));
            }
            using (GAdtScriptSourceManagerDisk l_src = new GAdtScriptSourceManagerDisk(Path.Combine(l_dir, "main2.adt")))
            using (GAdtScriptEngine l_engine = new GAdtScriptEngine(l_src, l_src.MakeAdtScriptReader(l_src.MainFileScriptName), CancellationToken.None))
            {
                // For 'y' the handler returns false, so the error leaves MainRun as GAdtException.
                Assert.Throws<GAdtException>(() => l_engine.MainRun(null));
            }
        }

        [Fact]
        public void StepOne_runs_one_command_at_a_time()
        {
            GAdtScriptEngine l_engine = ReaderTests.Engine("--##LET Var.a = 1;;\n--##LET Var.a = Var.a + 1;;");
            Assert.True(l_engine.StepOne(new GAdtRunContext { revize = "2.0.1.7" }));
            Assert.Equal(1, l_engine.AdtEvalEng.GetVar("Var.a"));
            Assert.Equal("2.0.1", l_engine.AdtEvalEng.GetVar("Var.app_verze"));
            Assert.True(l_engine.StepOne());
            Assert.Equal(2, l_engine.AdtEvalEng.GetVar("Var.a"));
            // StepOne returns false when no command is left.
            Assert.False(l_engine.StepOne());
        }

        [Fact]
        public void Include_try_include_and_macro_pass_data_and_values()
        {
            var l_out = Run(
                "--##ZUDPARAM Var.r VARIANT;;\n--##ZUDPARAM Var.s VARIANT;;\n--##ZUDPARAM Var.m VARIANT;;\n--##ZUDPARAM Var.after VARIANT;;\n" +
                "--## LoadScript('sub.adt', '--##RETURN(Var.p * 2, Var.p + 1);;');;\n" +
                "--## LoadScript('mac.adt', '--##LET Var.m = Var.a + 100;;');;\n" +
                "--## LoadScript('halt.adt', '--##HALT;');;\n" +
                "--##LET Var.r, Var.s = INCLUDE(sub.adt[p=5]);;\n--##LET Var.a = 1;;\n--##MACRO(mac.adt);;\n--##TRY_INCLUDE(missing.adt);;\n" +
                "--##INCLUDE(halt.adt);;\n--##LET Var.after = 1;;");
            // INCLUDE returns 5 * 2 and 5 + 1, the macro reads and writes the caller's variables
            // (1 + 100), and HALT inside an include ends the whole run, so Var.after stays null.
            Assert.Equal(new object[] { 10, 6, 101, null }, new[] { l_out["r"], l_out["s"], l_out["m"], l_out["after"] });
            // INCLUDE of a missing script throws, while TRY_INCLUDE above passed over it.
            Assert.Throws<GAdtInvalidScriptException>(() => Run("--##INCLUDE(missing.adt);;"));
            // an included script separates its commands with ;; too
            GDatabase l_db = DbTests.Connect();
            // The included text keeps the single ';' inside the procedure body, because its
            // commands too end only at ';;'.
            GAdt.Run("--## LoadScript('p.adt', 'CREATE OR REPLACE PROCEDURE inc_p() BEGIN SELECT 1; END;;');;\n--##INCLUDE(p.adt);;", null, l_db);
            Assert.Equal(1, l_db.SQL.SelectCount("SELECT COUNT(*) FROM information_schema.routines WHERE routine_schema = 'adt' AND routine_name = 'inc_p'"));
            l_db.Disconnect(true);
        }

        [Fact]
        public void Display_requests_go_to_the_caller_in_gui_mode_and_events_fire()
        {
            GAdtScriptEngine l_engine = ReaderTests.Engine("--##MESSAGEBOX('hi');;\n--##LET Var.a = 1;;\n--##STOP\n--##LET Var.a = 2;;");
            List<GAdtDisplayRequest> l_requests = new List<GAdtDisplayRequest>();
            int l_before = 0, l_after = 0, l_vars = 0;
            // In GUI mode MESSAGEBOX becomes an INFO request to the caller, and STOP asks whether
            // to ignore or stop.
            l_engine.is_gui = true;
            l_engine.OnDisplayRequred = r => { l_requests.Add(r); return new GAdtDisplayResponse(GErrorUserResponseEnum.zastav); };
            l_engine.BeforCommandExecute = c => l_before++;
            l_engine.AfterCommandExecuted = c => l_after++;
            l_engine.AfterVarValueChanged = v => l_vars++;
            Assert.False(l_engine.Run());
            Assert.Equal(new[] { GRequrementEnum.INFO, GRequrementEnum.otazka_ignoruj_zastav }, l_requests.ConvertAll(r => r.type));
            Assert.Equal("hi", l_requests[0].text);
            Assert.Equal(1, l_engine.AdtEvalEng.GetVar("Var.a"));
            // Three commands ran (MESSAGEBOX, LET, STOP); answering zastav kept the final LET from
            // running.
            Assert.Equal(3, l_before);
            Assert.Equal(3, l_after);
            Assert.True(l_vars > 0);
        }

        [Theory]
        [InlineData(GErrorUserResponseEnum.ignoruj, "1", "")]
        [InlineData(GErrorUserResponseEnum.zastav, null, "")]
        [InlineData(GErrorUserResponseEnum.pridej_na_ignoraci, "1", "21370152")]
        [InlineData(GErrorUserResponseEnum.preruseni_ignorace, "1", "")]
        [InlineData(GErrorUserResponseEnum.opakuj, "1", "")]
        [InlineData(GErrorUserResponseEnum.informace_ukonci, null, "")]
        public void A_failing_command_asks_the_user_and_follows_the_answer(GErrorUserResponseEnum a_answer, string a_after, string a_ignore)
        {
            GAdtScriptEngine l_engine = ReaderTests.Engine("--##THROW('bad');;\n--##LET Var.after = '1';;");
            int l_asked = 0, l_errors = 0;
            l_engine.AfterCommandExecutedWithError = c => l_errors++;
            // Only the first prompt gets the tested answer; any repeat is answered ignoruj.
            l_engine.OnDisplayRequred = r => new GAdtDisplayResponse(l_asked++ == 0 ? a_answer : GErrorUserResponseEnum.ignoruj);
            if (a_answer == GErrorUserResponseEnum.informace_ukonci)
            {
                Assert.Throws<GAdtException>(() => l_engine.Run());
            }
            else
            {
                l_engine.Run();
            }
            Assert.Equal(a_after, l_engine.AdtEvalEng.GetVar("Var.after"));
            // pridej_na_ignoraci adds the failing command's number to Var.err_ignore; that same
            // number lets THROW pass in the last test.
            Assert.Equal(a_ignore, l_engine.AdtEvalEng.GetVar("Var.err_ignore"));
            Assert.Equal(a_answer == GErrorUserResponseEnum.preruseni_ignorace ? false : true, l_engine.AdtEvalEng.GetVar("Var.err_stop"));
            // opakuj runs the THROW again, so the user is asked twice, once per failure.
            Assert.Equal(a_answer == GErrorUserResponseEnum.opakuj ? 2 : 1, l_asked);
            Assert.Equal(l_asked, l_errors);
        }

        [Fact]
        public void Script_functions_load_read_write_and_unload_scripts()
        {
            // The loaded text holds the version line and a LET on the next line, as the checks
            // below require.
            string l_load = "--## LoadScript('cfg.adt', '--VER: 12~n--##LET Var.z = Var.z + 1;;');;\n";
            var l_out = Run(
                "--##ZUDPARAM Var.v VARIANT;;\n--##ZUDPARAM Var.f VARIANT;;\n--##ZUDPARAM Var.u VARIANT;;\n--##ZUDPARAM Var.z VARIANT;;\n" + l_load +
                "--##LET Var.v = VarReadFromSql('cfg.adt', 'ver');;\n--##LET Var.f = GetFile('cfg.adt');;\n--##LET Var.z = 1;;\n--##MACRO(cfg.adt);;\n" +
                "--##LET Var.u = UnLoadScript('cfg.adt');;\n--##TRY_INCLUDE(cfg.adt);;");
            Assert.Equal("12", l_out["v"]);
            Assert.Contains("--VER: 12", File.ReadAllText((string)l_out["f"]));
            // The macro ran the loaded LET once, raising Var.z from 1 to 2.
            Assert.Equal(2, l_out["z"]);
            Assert.Equal(true, l_out["u"]);
            // After UnLoadScript the name no longer resolves, so INCLUDE throws.
            Assert.Throws<GAdtInvalidScriptException>(() => Run(l_load + "--## UnLoadScript('cfg.adt');;\n--##INCLUDE(cfg.adt);;"));
            // a name the editor does not hold is a disk file
            string l_file = Path.Combine(TempDir("d.adt", "--VER: 7\n"), "d.adt");
            // LoadScript reads the path in Var.p from disk, and VarReadFromSql then takes 'ver'
            // from that file's '--VER:' line.
            l_out = Run("--##ZUDPARAM Var.l VARIANT;;\n--##ZUDPARAM Var.v VARIANT;;\n--##LET Var.l = LoadScript('d', Var.p);;\n--##LET Var.v = VarReadFromSql(Var.p, 'ver');;",
                        new Dictionary<string, object> { { "p", l_file } });
            Assert.Equal(new object[] { true, "7" }, new[] { l_out["l"], l_out["v"] });
        }

        [Fact]
        public void Print_Ln_and_the_logs_write_to_their_files()
        {
            string l_dir = TempDir();
            string l_out = Path.Combine(l_dir, "out.txt"), l_log = Path.Combine(l_dir, "log.txt"), l_err = Path.Combine(l_dir, "err.txt");
            // The run fails at the Con. assignment, but by then each file has received its entry.
            Assert.Throws<GAdtInvalidSyntaxException>(() => Run(
                "--##MESSAGEBOX('hello');;\n--##LET Con._csa1 = 1;;",
                new Dictionary<string, object> { { "out_file", l_out }, { "log_file", l_log }, { "err_file", l_err } }));
            Assert.StartsWith("hello" + Environment.NewLine, File.ReadAllText(l_out));
            Assert.Contains("--##MESSAGEBOX('hello')", File.ReadAllText(l_log));
            // The error file holds the number also expected in the LET test for assigning a Con.
            // variable.
            Assert.Contains("21370149", File.ReadAllText(l_err));
        }

        [Fact]
        public void Expressions_follow_precedence_and_types()
        {
            GEvaluationEngine l_eng = new GEvaluationEngine();
            Assert.Equal(7, l_eng.Evaluate("1 + 2 * 3"));
            Assert.Equal(9, l_eng.Evaluate("(1 + 2) * 3"));
            // Division gives a decimal only when it does not come out even: 7 / 2 is 3.5, 6 / 2 is
            // 3.
            Assert.Equal(3.5m, l_eng.Evaluate("7 / 2"));
            Assert.Equal(3, l_eng.Evaluate("6 / 2"));
            // The remainder takes the sign of the dividend.
            Assert.Equal(-1, l_eng.Evaluate("-3 % 2"));
            // Evaluation goes left to right, so the text turns the later numbers into text: 'a1',
            // then 'a12'.
            Assert.Equal("a12", l_eng.Evaluate("'a' + 1 + 2"));
            // The left side is already true, so OR does not evaluate 1 / 0.
            Assert.Equal(true, l_eng.Evaluate("NOT 1 = 2 AND 2 > 1 OR 1 / 0 = 1"));
            Assert.Equal("it's", l_eng.Evaluate("'it''s'"));
            // AND requires booleans on both sides; an integer operand throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => l_eng.Evaluate("1 AND true"));
            Assert.Throws<GAdtInvalidArgumentException>(() => l_eng.Evaluate("Var.nope"));
            Assert.Throws<GAdtInvalidSyntaxException>(() => l_eng.Evaluate("1 +"));
        }

        [Fact]
        public void Comparison_of_text_and_numbers()
        {
            GEvaluationEngine l_eng = new GEvaluationEngine();
            // Text that reads as a number is compared as a number; text that does not is merely
            // unequal, without an error.
            Assert.Equal(true, l_eng.Evaluate("'10' > 9"));
            Assert.Equal(false, l_eng.Evaluate("'abc' = 1"));
            Assert.Equal(true, l_eng.Evaluate("'b' > 'a'"));
            Assert.Equal(true, l_eng.Evaluate("1.0 == 1"));
            Assert.Equal(true, l_eng.Evaluate("null = null"));
            // Null equals null, but an ordering against null is false.
            Assert.Equal(false, l_eng.Evaluate("null < 1"));
            Assert.Equal(true, l_eng.Evaluate("'a' <> null"));
        }

        [Fact]
        public void Let_refuses_system_and_constant_variables_even_inside_try()
        {
            GAdtInvalidSyntaxException l_ex = Assert.Throws<GAdtInvalidSyntaxException>(() => Run("--##TRY\n--##LET Var.computer_name = 1;;\n--##CATCH()\n--##ENDTRY"));
            Assert.Equal(21370150, l_ex.AdtErrNumber);
            // Assigning a system variable is a hard error that TRY does not catch.
            Assert.True(l_ex.HardError);
            Assert.Equal(21370149, Assert.Throws<GAdtInvalidSyntaxException>(() => Run("--##LET Con.x = 1;;")).AdtErrNumber);
        }

        [Fact]
        public void Multi_target_let_and_include_check_the_count()
        {
            // More values than targets, and fewer, fail with different numbers and exception
            // types.
            Assert.Equal(21370072, Assert.Throws<GAdtInvalidArgumentException>(() => Run("--##LET Var.a, Var.b = 1, 2, 3;;")).AdtErrNumber);
            Assert.Equal(21370073, Assert.Throws<GAdtInvalidSyntaxException>(() => Run("--##LET Var.a, Var.b = 1;;")).AdtErrNumber);
            // A RETURN with one value cannot fill two targets.
            Assert.Equal(21370074, Assert.Throws<GAdtInvalidArgumentException>(() => Run(
                "--## LoadScript('s.adt', '--##RETURN(1);;');;\n--##LET Var.a, Var.b = INCLUDE(s.adt);;")).AdtErrNumber);
        }

        [Fact]
        public void False_if_and_exit_skip_nested_blocks()
        {
            var l_out = Run(
                "--##ZUDPARAM Var.t STRING;;\n--##LET Var.t = '';;\n" +
                "--##IF 1 = 2 THEN\n--##IF 1 = 1 THEN\n--##LET Var.t = 'a';;\n--##ENDIF\n--##LET Var.t = 'b';;\n--##ELSE\n--##LET Var.t = 'c';;\n--##ENDIF\n" +
                "--##DO_WHILE true LOOP\n--##IF true THEN\n--##EXIT\n--##ENDIF\n--##DO_WHILE true LOOP\n--##END_LOOP\n--##END_LOOP\n" +
                "--##LET Var.t = Var.t + 'd';;");
            // The false IF skips its nested IF…ENDIF, and only ELSE sets 'c'. EXIT leaves the
            // outer loop without entering the endless inner loop, so 'd' is appended.
            Assert.Equal("cd", l_out["t"]);
        }

        [Fact]
        public void Err_ignore_and_err_stop_decide_whether_an_error_stops_the_script()
        {
            Assert.Equal("1", Run("--##ZUDPARAM Var.a STRING;;\n--##IGNORE(21370152);;\n--##THROW('x');;\n--##LET Var.a = '1';;")["a"]);
            Assert.Equal("1", Run("--##ZUDPARAM Var.a STRING;;\n--##ERROR IGNORE;;\n--##THROW('x');;\n--##LET Var.a = '1';;")["a"]);
            // ERROR STOP cancels the earlier ERROR IGNORE, so THROW ends the run.
            Assert.Throws<GAdtException>(() => Run("--##ERROR IGNORE;;\n--##ERROR STOP;;\n--##THROW('x');;"));
        }
    }
}
