/*
 * Unit tests for reading ADT scripts. Engine builds a GAdtScriptEngine over an in-memory source
 * manager, and ReadAll pulls commands with ReadNextCommand until it returns null. The tests check
 * where commands end and how quoted strings, bind variables and trailing comments become generated
 * symbol names kept in each command's symbols map. They also check line counting and seeking in
 * GAdtScriptReader and the GStrFce cutting helpers.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Telvovio.General;
using Telvovio.Support.AdtScriptEngine;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Without a manager, the script is stored under "main.adt". LogTests passes its own
        /// manager to control the path. The reader is always opened on the manager's
        /// MainFileScriptName, and runs cannot be cancelled because the token is None.
        /// </summary>
        internal static GAdtScriptEngine Engine(string a_script, GAdtScriptSourceManagerMemory a_manager = null)
        {
            a_manager = a_manager ?? new GAdtScriptSourceManagerMemory(new Dictionary<string, string> { { "main.adt", a_script } });
            return new GAdtScriptEngine(a_manager, a_manager.MakeAdtScriptReader(a_manager.MainFileScriptName), CancellationToken.None);
        }

        /// <summary>
        /// A null command marks the end of the script.
        /// </summary>
        private static List<GAdtCommand> ReadAll(GAdtScriptEngine a_engine)
        {
            List<GAdtCommand> l_list = new List<GAdtCommand>();
            GAdtCommand l_cmd;
            while ((l_cmd = a_engine.ReadNextCommand()) != null)
            {
                l_list.Add(l_cmd);
            }
            return l_list;
        }

        [Fact]
        public void ReadNextCommand_gives_directives_sql_symbols_and_drops_comments()
        {
            // Eight lines give seven commands because the plain comment line is dropped. IF … THEN
            // and ENDIF end without ";;". The quoted 'it''s' and "b" become Con._csa00001 and
            // Con._csu00001, the bind :Var.x becomes Bin._ca000001, and lowercase explain is typed
            // "SQL:EXPLAIN".
            GAdtScriptEngine l_engine = Engine(
                "-- a comment line\n" +
                "--##LET Var.x = 'it''s';;\n" +
                "--##IF Var.x = \"b\" THEN\n" +
                "--##ENDIF\n" +
                "--##INCLUDE(sub.adt);;\n" +
                "SELECT a FROM t WHERE b = :Var.x;;\n" +
                "INSERT INTO t VALUES (1);;\n" +
                "explain SELECT 1;;\n");
            List<GAdtCommand> l_cmds = ReadAll(l_engine);

            Assert.Equal(new[] { "LET", "IF", "ENDIF", "INCLUDE", "SELECT", "INSERT", "SQL:EXPLAIN" }, l_cmds.ConvertAll(c => c.command_type));
            Assert.Equal("--##LET Var.x = Con._csa00001", l_cmds[0].command_text);
            Assert.Equal("it''s", l_cmds[0].symbols["Con._csa00001"]);
            Assert.Equal("--##IF Var.x = Con._csu00001 THEN", l_cmds[1].command_text);
            Assert.Equal("b", l_cmds[1].symbols["Con._csu00001"]);
            Assert.Equal(GAdtCommand.CommandBaseTypeEnum.adt, l_cmds[3].command_base_type);
            Assert.Equal("SELECT a FROM t WHERE b = Bin._ca000001", l_cmds[4].command_text);
            Assert.Equal("Var.x", l_cmds[4].symbols["Bin._ca000001"]);
            Assert.Equal(GAdtCommand.CommandBaseTypeEnum.sql, l_cmds[4].command_base_type);
            Assert.Equal(1, l_cmds[0].from_line);
        }

        [Fact]
        public void ReadNextCommand_substitutes_a_set_variable_and_rejects_unknown_directive()
        {
            // Var.x is set after the engine is built, yet @(x) reads as 42, so substitution
            // happens while the command is read. The unknown FOO directive then throws.
            GAdtScriptEngine l_engine = Engine("--##LET Var.y = @(x);;\n--##FOO 1;;\n");
            l_engine.AdtEvalEng.SetVar("Var.x", 42);
            Assert.Equal("--##LET Var.y = 42", l_engine.ReadNextCommand().command_text);
            Assert.Throws<GAdtInvalidSyntaxException>(() => l_engine.ReadNextCommand());
        }

        [Fact]
        public void The_last_command_ends_at_end_of_stream_without_a_separator()
        {
            // None of these inputs ends in ";;". A trailing "-- note" is kept as the placeholder
            // Com._cp000001, not stripped.
            Assert.Equal("--##LET Var.a = Con._csa00001", Engine("--##LET Var.a = 'x'").ReadNextCommand().command_text);
            Assert.Equal("SELECT 1 Com._cp000001", Engine("SELECT 1 -- note").ReadNextCommand().command_text);
            Assert.Equal("SELECT 12", Engine("SELECT 12").ReadNextCommand().command_text);
            Assert.Equal("SELECT Bin._ca000001", Engine("SELECT :Var.x").ReadNextCommand().command_text);
        }

        [Fact]
        public void Then_and_loop_end_a_condition_only_as_whole_words()
        {
            // ATHENS contains THEN and LOOPS contains LOOP, but only whole words end a condition,
            // so both lines stay intact. The script is ASCII, so the IndexOf character index
            // equals the byte position the reader reports.
            string l_script = "--##IF Var.ATHENS = 1 THEN\n--##ENDIF\n--##DO_WHILE Var.LOOPS < 1 LOOP\n--##END_LOOP\nSELECT 1;;";
            List<GAdtCommand> l_cmds = ReadAll(Engine(l_script));
            Assert.Equal(new[] { "IF", "ENDIF", "WHILE", "ENDLOOP", "SELECT" }, l_cmds.ConvertAll(c => c.command_type));
            Assert.Equal("--##IF Var.ATHENS = 1 THEN", l_cmds[0].command_text);
            Assert.Equal("--##DO_WHILE Var.LOOPS < 1 LOOP", l_cmds[2].command_text);
            Assert.Equal(l_script.IndexOf("SELECT"), l_cmds[4].stream_position);
            Assert.Equal(l_script.IndexOf("SELECT"), l_cmds[4].stream_position_peek);
        }

        [Fact]
        public void VyhodKomentarRadek_removes_comments_but_keeps_strings_and_directives()
        {
            Assert.Equal("x = 1 ", GAdtScriptEngine.VyhodKomentarRadek("x = 1 -- note"));
            Assert.Equal("a = '--b' ", GAdtScriptEngine.VyhodKomentarRadek("a = '--b' /* c */-- d"));
            Assert.Equal("--##LET a", GAdtScriptEngine.VyhodKomentarRadek("--##LET a"));
            Assert.Equal("a-", GAdtScriptEngine.VyhodKomentarRadek("a-"));
        }

        [Fact]
        public void Reader_counts_lines_and_seeks_back()
        {
            // The bytes are a, b, CR, LF, č (two bytes in UTF-8), LF and d. After two reads the
            // position is 2. CRLF raises the line count only to 1, and reading č moves the
            // position from 4 to 6. After seeking back to 2, the next character is '\r'.
            // command_text_orig still holds everything read so far.
            GAdtScriptReader l_reader = new GAdtScriptReader("x", Encoding.UTF8.GetBytes("ab\r\nč\nd"));
            l_reader.Read(); l_reader.Read();
            long l_pos = l_reader.stream_position;
            l_reader.Read(); l_reader.Read();
            Assert.Equal(1, l_reader.akt_line_num);
            Assert.Equal('č', l_reader.Read());
            Assert.Equal(6, l_reader.stream_position);
            l_reader.Read();
            Assert.Equal(2, l_reader.akt_line_num);
            l_reader.Seek(l_pos, l_pos);
            Assert.Equal('\r', l_reader.Peek());
            Assert.Equal("ab\r\nč\n", l_reader.command_text_orig.ToString());
        }

        [Fact]
        public void String_helpers_follow_the_rules_the_engine_relies_on()
        {
            // When the marker is missing, the false flag gives "" and the true flag gives the
            // whole input.
            Assert.Equal("", GStrFce.CutFrom("abc", "x", false));
            Assert.Equal("abc", GStrFce.CutFrom("abc", "x", true));
            Assert.Equal("", GStrFce.CutTo("abc", "x", false));
            Assert.Equal("", GStrFce.CutFromTo("a(b", "(", ")", false));
            // The marker is found in the uppercased copy, but the text returned is cut from the
            // original, so " Var.a THEN" keeps its case.
            Assert.Equal(" Var.a THEN", GStrFce.CutFrom("--##if Var.a THEN", "--##IF VAR.A THEN", "--##IF", false));
            Assert.Equal("b", GStrFce.CutFromTo("xAbC", "XABC", "A", "C", false));
            string l_text = "--##RETURN(f(1), (2))";
            // With SubsSubstr's result as the text to search, the cut spans the outer parentheses
            // and gives "f(1), (2)", rather than stopping at the first ')'.
            Assert.Equal("f(1), (2)", l_text.CutFromTo(l_text.SubsSubstr("(", ")"), "(", ")", false));
            Assert.True(GStrFce.IsNumber("-12"));
            Assert.False(GStrFce.IsNumber("1a"));
            // A negative length gives an empty string, not an exception.
            Assert.Equal("", GStrFce.Left("abc", -1));
        }
    }
}
