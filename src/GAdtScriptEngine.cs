/*
 * Runs individual commands of a line-oriented script language: function calls, assignments
 * (including multi-variable, INCLUDE and SQL forms), DEFINE/ZUDPARAM declarations, loops,
 * conditionals, try blocks and the ERROR, SEPAR and IGNORE settings. Each handler parses its
 * command's text, hands expressions to the evaluation engine and turns evaluation failures into
 * GAdt exceptions that carry the failing command. Block handlers share _while_stack, _if_stack and
 * _try_stack. A true condition pushes an entry that the matching end command pops. A false
 * condition, ELSE, ELSEIF, CATCH or EXIT sets _is_find_end_block around a Hledej_ scan that skips
 * forward. ENDWHILE and CONTINUE seek the script reader back to the loop header so it is read and
 * evaluated again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Threading;

using Telvovio.General;
using Telvovio.GdtSupport.Client;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;
using Telvovio.Support.AdtEvaluationEngine;
using Telvovio.Support.Database;

namespace Telvovio.Support.AdtScriptEngine
{
	public partial class GAdtScriptEngine : IDisposable
	{
		bool _string_constant_with_escape = false;
		/// <summary>
		/// True only while a Hledej_ scan called from EXIT, IF, ELSEIF, ELSE or CATCH skips forward
		/// to the end of a block. DO_WHILE calls Hledej_Loop without setting it.
		/// </summary>
		bool _is_find_end_block = false;
		bool _is_halt = false;
		IGAdtScriptSourceManager _AdtScriptSourceManager = null;
		/// <summary>
		/// Handlers also receive an engine as a parameter, yet several steps (Delej_Function's
		/// evaluation, the Let warnings and the reconnect attempts) use this field instead. Both
		/// must refer to the same engine for those steps to act on the same state.
		/// </summary>
		GAdtEvaluationEngine _AdtEvalEng = null;
		GAdtScriptEngine _ParentAdtScrEng = null;
		IGAdtScriptReader _AdtScriptReader = null;
		int m_argument_count = 0;
		CancellationToken _cancelation_token;
		SynchronizationContext _synchronization_context;
		bool _skip_command = false;
		TimeSpan total_command_time = new TimeSpan();
		TimeSpan total_sql_command_time = new TimeSpan();
		public BeforCommandExecuteDelegate BeforCommandExecute;
		public AfterCommandExecutedDelegate AfterCommandExecuted;
		public AfterCommandExecutedWithErrorDelegate AfterCommandExecutedWithError;
		public AfterVarValueChangedDelegate AfterVarValueChanged;
		public AfterDatabaseChangedDelegate AfterDatabaseChanged;

		public OnDisplayRequredDelegate OnDisplayRequred;
		bool disposedValue = false;

		#region Delej Methods
        bool Delej_Function(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool ret = true;

            // The first five characters of the command text are dropped and the rest is the
            // expression. Text shorter than five characters makes Substring throw
            // ArgumentOutOfRangeException.
            string value = a_prikaz.command_text.Substring(5).Trim();

            // The match ignores case. When no default thread culture has been set, this property
            // is null and the comparison uses the current culture.
            if (value.StartsWith(
                "List_From_Select",
                true,
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture))
            {
                ret = Delej_List_From_Select(a_AdtEvalEng, a_prikaz);
            }
            else
            {
                try
                {
                    // The evaluation result is discarded, so only the expression's side effects
                    // count. The call goes through the field engine, not the a_AdtEvalEng
                    // argument.
                    _AdtEvalEng.Evaluate(value);
                }
                catch (GAdtException e)
                {
                    // The command is attached so the error can be reported against the script line
                    // that caused it.
                    e.AdtCommand = a_prikaz;
                    throw e;
                }
            }

            return ret;
        }

        /// <summary>
        /// Handles an assignment such as "a = expr" or "a, b = expr". It first validates every
        /// target name, then picks one branch by the shape of the right-hand side: INCLUDE, a
        /// parenthesised SQL select, List_From_Select, a single target, or several targets filled
        /// from a list.
        /// </summary>
        bool Delej_Let(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string var_name = GStrFce.CutFromTo(a_prikaz.command_text, " ", "=", false);//"Var.^a^= GLoc(...);"
            bool ret = true;

            // přiřazení 
            string value = GStrFce.CutFrom(a_prikaz.command_text, "=", false);

            value = value.Trim(' ', '\t', '\r', '\n');
            // Empty entries are dropped, so "a,,b" yields two names. This count decides between
            // the single and the multi-target branch further down.
            var var_names = var_name.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string vn in var_names)
            {
                string vnt = vn.Trim();

                // Writing to a constant or a read-only system variable is a hard syntax error and
                // stops the whole assignment before anything is evaluated.
                if (a_AdtEvalEng.IsConstant(vnt))
                {
                    _AdtEvalEng.LogError(

                            $"Syntax error. Byl učiněn pokus o přiřazení do konstanty {vnt}.");

                    GAdtInvalidSyntaxException e1 = new GAdtInvalidSyntaxException(21370149, 21300216, a_prikaz, vnt)
                    {
                        HardError = true
                    };

                    throw e1;
                }

                if (a_AdtEvalEng.IsSystemVar(vnt))
                {
                    _AdtEvalEng.LogError(

                            $"Syntax error. Byl učiněn pokus o přiřazení do systémové proměnné {vnt}. Ta je určena pouze pro čtení.");
                    GAdtInvalidSyntaxException e1 = new GAdtInvalidSyntaxException(21370150, 21300217, a_prikaz, vnt)
                    {
                        HardError = true
                    };

                    throw e1;
                }

                // An SQL system variable only skips the remaining checks for that name. It gets a
                // warning in script or block runs and is still assigned by the branches below.
                if (a_AdtEvalEng.IsSqlSystemVar(vnt, false))
                {
                    if (_AdtEvalEng.run_type == VRUNTYPE.eScript || _AdtEvalEng.run_type == VRUNTYPE.eBlock)
                    {
                        _AdtEvalEng.LogError(

                                $"Syntax warning. Byl učiněn pokus o přiřazení do systémové proměnné {vnt}. Ta by se již neměla nastavovat.");

                    }

                    continue;
                }

                // Undefined targets are allowed. They only produce a warning in script or block
                // runs, and the assignment goes ahead.
                if (!a_AdtEvalEng.TestVar(vnt))
                {
                    if (_AdtEvalEng.run_type == VRUNTYPE.eScript || _AdtEvalEng.run_type == VRUNTYPE.eBlock)
                    {
                        _AdtEvalEng.LogError(

                                $"Syntax warning. Byl učiněn pokus o přiřazení do nedefinované proměnné {vnt}. Tato konstrukce by se již neměla používat.");

                    }
                }
            }






            // test INCLUDE(...)
            if (value.StartsWith("INCLUDE", true, System.Globalization.CultureInfo.DefaultThreadCurrentCulture))
            {
                // The names are searched case-insensitively through the upper-case copy but cut
                // from the original text. Unlike var_names they are neither trimmed nor stripped
                // of empty entries.
                string[] varVariables = GStrFce.CutFromTo(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "--##LET", "=", false).Split(new char[] { ',' });
                // The command type is switched to INCLUDE while Delej_Include runs and set back to
                // LET after the values are assigned.
                a_prikaz.command_type = "INCLUDE";
                List<object> objectVariables = (List<object>)Delej_Include(a_AdtEvalEng, a_prikaz);
                // A halt raised during the include ends processing of this command with false,
                // before any variable is set.
                if (IsHalt) return false;
                // Names and returned values must match one to one. For example, "a, b =
                // INCLUDE(...)" returning three values throws with the counts 3 and 2.
                if (objectVariables.Count != varVariables.Length)
                {
                    GAdtInvalidArgumentException e1 = new GAdtInvalidArgumentException(
                            21370074
                            , 21300115
                            , a_prikaz
                            ,objectVariables.Count.ToString(),
                            varVariables.Length.ToString())
                    { HardError = true };

                    throw e1;
                }

                for (int i = 0; i < objectVariables.Count; i++)
                {
                    a_AdtEvalEng.SetVar(varVariables[i], objectVariables[i]);
                }
                a_prikaz.command_type = "LET";
                // test SQL
            }
            else if (value.StartsWith("("))
            {
                // pokud jde o SQL zkusíme opravit pripojenoi v pripade vypadpku
                if (!_AdtEvalEng.Database.Connected && _AdtEvalEng.Database.ShouldBeConnected)
                {
                    _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300179, a_prikaz),

                            "Bylo detekováno nenadálé ukončení DB připojení");
                    _AdtEvalEng.Database.EmergencyRestoreConnect();
                    if (_AdtEvalEng.Database.Connected)
                    {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                    }
                    else
                    {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                    }
                }

                if (!a_AdtEvalEng.Database.Connected)
                {
                    throw new GAdtSqlNoConnectException(21300186, a_prikaz);
                }

                // An SQL right-hand side must be wrapped in parentheses; one that opens but never
                // closes is a syntax error.
                if (!value.EndsWith(")"))
                {
                    throw new GAdtInvalidSyntaxException(21370002, 21300180, a_prikaz);
                }

                // Delej_DbSelect receives the whole command, not just the right-hand side.
                ret = Delej_DbSelect(a_AdtEvalEng, a_prikaz);
            }
            else if (value.StartsWith("List_From_Select", true, System.Globalization.CultureInfo.DefaultThreadCurrentCulture))
            {
                // pokud jde o SQL zkusíme opravit pripojenoi v pripade vypadpku
                if (!_AdtEvalEng.Database.Connected && _AdtEvalEng.Database.ShouldBeConnected)
                {
                    _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300181, a_prikaz),

                            "Bylo detekováno nenadálé ukončení DB připojení");
                    _AdtEvalEng.Database.EmergencyRestoreConnect();
                    if (_AdtEvalEng.Database.Connected)
                    {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                    }
                    else
                    {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                    }
                }

                if (!a_AdtEvalEng.Database.Connected)
                {
                    throw new GAdtSqlNoConnectException(21300187, a_prikaz);
                }

                ret = Delej_List_From_Select(a_AdtEvalEng, a_prikaz);
            }
            // test simple assignment
            else if (var_names.Length == 1)
            {
                string var = var_name.Trim();
                try
                {
                    // normalize var name, add "Var." if necessary
                    var = a_AdtEvalEng.NormalizeVarName(var);
                    var varName = StringExtensions.CutFrom(var, "Var.");
                    // For a dotted target such as "Var.row.col", the root is "Var.row". If the
                    // root is defined as a data row but currently null, an empty GAdtDataRow is
                    // stored first so the member assignment has a row to write into.
                    if (varName.Contains("."))
                    {
                        var vR = "Var." + StringExtensions.CutTo(varName, ".", false);
                        if (a_AdtEvalEng.TestVar(vR))
                        {

                            if (a_AdtEvalEng.GetVarType(vR) == VTYPE.eGAdtDataRow)
                            {
                                var adtDataRow = a_AdtEvalEng.GetVar(vR);
                                if (adtDataRow == null)
                                {
                                    adtDataRow = new GAdtDataRow();
                                    a_AdtEvalEng.SetVar(vR, adtDataRow);
                                }
                            }
                        }
                    }

                    // The right-hand side is evaluated only after the data-row preparation, and
                    // its result is stored under the normalised name.
                    object result = a_AdtEvalEng.Evaluate(value);
                    a_AdtEvalEng.SetVar(var, result);
                }
                catch (GAdtException e)
                {
                    e.AdtCommand = a_prikaz;
                    throw e;
                }


            }
            // test complex assignment
            else
            {
                // With several targets, the expression must return a List<object> whose items are
                // assigned in order. For example, "a, b = f()" returning [1, 2] sets a = 1 and b =
                // 2.
                object o = null;
                try
                {
                    o = a_AdtEvalEng.Evaluate(value);
                }
                catch (GAdtException e)
                {
                    e.AdtCommand = a_prikaz;
                    throw e;
                }

                if (o is List<object>)
                {
                    List<object> values = (List<object>)o;
                    if (values.Count != var_names.Length)
                    {
                        GAdtInvalidArgumentException e1 = new GAdtInvalidArgumentException(
                                21370072
                                , 21300182
                                , a_prikaz
                                ,values.Count.ToString(),
                                var_names.Length.ToString());

                        e1.HardError = true;

                        throw e1;
                    }

                    for (int i = 0; i < values.Count; i++)
                    {
                        // Names are used untrimmed here, as split from the text before "=".
                        a_AdtEvalEng.SetVar(var_names[i], values[i]);
                    }
                }
                else
                {
                    // A non-list result for several targets is a hard syntax error, reported with
                    // the number of targets and "1".
                    GAdtInvalidSyntaxException e1 = new GAdtInvalidSyntaxException(
                            21370073
                            , 21300114
                            , a_prikaz,var_names.Length.ToString(),"1");
                    e1.HardError = true;
                    throw e1;
                }
            }

            return ret;
        }
        /// <summary>
        /// Declares a variable by rewriting the command into a DefineVar call. Text after
        /// "ZUDPARAM" is tried first, then text after "DEFINE", both matched case-insensitively, so
        /// either keyword works.
        /// </summary>
        void Delej_Define(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string val = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "ZUDPARAM", false);
            if (string.IsNullOrWhiteSpace(val))
                val = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "DEFINE", false);
            val = val.Trim();
            // The first word is the name and the rest is the value. For example, " x 10 " becomes
            // DefineVar( "x", "10" ).
            string var_val = GStrFce.CutFrom(val, " ", false);
            string var = GStrFce.CutTo(val, " ", false);
            string str = string.Format("DefineVar( \"{0}\", \"{1}\" )", var, var_val);
            try
            {
                a_AdtEvalEng.Evaluate(str);
            }
            catch (InvalidCastException e)
            {
                GAdtInvalidTypeException e1 = new GAdtInvalidTypeException(
                        21370141
                        ,21300214
                        , a_prikaz ,e.Message)
                { HardError = true };

                throw e1;
            }
            catch (ArgumentException e)
            {
                GAdtInvalidArgumentException e1 = new GAdtInvalidArgumentException(
                        21370142
                        ,21300213
                        , a_prikaz
                        , e.Message) { HardError = true };
                throw e1;
            }
            catch (GAdtInvalidArgumentException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new GAdtException(
                        21370143
                        ,21300212
                        ,this.GetAssembly()
                        ,a_prikaz
                        , e.Message) { HardError = true };

            }

        }

        /// <summary>
        /// Same parsing and error mapping as Delej_Define, but the rewritten call is
        /// DefineZudParam. It also accepts either the ZUDPARAM or the DEFINE keyword.
        /// </summary>
        void Delej_Zudparam(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string val = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "ZUDPARAM", false);
            if (string.IsNullOrWhiteSpace(val))
                val = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "DEFINE", false);
            val = val.Trim();
            string var_val = GStrFce.CutFrom(val, " ", false);
            string var = GStrFce.CutTo(val, " ", false);
            string str = string.Format("DefineZudParam( \"{0}\", \"{1}\" )", var, var_val);
            try
            {
                a_AdtEvalEng.Evaluate(str);
            }
            catch (InvalidCastException e)
            {
                GAdtInvalidTypeException e1 = new GAdtInvalidTypeException(
                    21370148
                    ,21300214
                    , a_prikaz
                    , e.Message)   { HardError = true };
                throw e1;
            }
            catch (ArgumentException e)
            {
                GAdtInvalidArgumentException e1 = new GAdtInvalidArgumentException(
                    21370147
                    , 21300213
                    , a_prikaz
                    , e.Message) { HardError = true };
                throw e1;
            }
            catch (GAdtInvalidArgumentException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new GAdtException(21370146
                    , 21300212
                    , this.GetAssembly()
                    , a_prikaz
                    , e.Message) { HardError = true };


            }

        }
        /// <summary>
        /// Runs on every pass through the loop, because ENDWHILE and CONTINUE seek back to this
        /// header. Each true result pushes a fresh loop point, and each ENDWHILE, EXIT or CONTINUE
        /// pops one.
        /// </summary>
        bool Delej_While(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool ret = true;
            // vyhodnocení výrazu

            string val = a_prikaz.command_text;
            string var = GStrFce.CutFrom(val, val.ToUpper(), "--##DO_WHILE", false);
            // The text after "--##DO_WHILE" must end in "LOOP", in any case. Those four characters
            // are then cut off, so "--##DO_WHILE Var.i < 10 LOOP" evaluates " Var.i < 10 ".
            if (!var.EndsWith("LOOP",StringComparison.InvariantCultureIgnoreCase))
            {
                throw new GAdtInvalidSyntaxException(-131999

                           , 21300188
                           , a_prikaz
                           , var);
            }
            var = GStrFce.Left(var, var.Length - 4);
            object o = null;
            try
            {
                o = a_AdtEvalEng.Evaluate(var);
            }
            catch (InvalidCastException e)
            {

                GAdtInvalidTypeException e1 = new GAdtInvalidTypeException(
                                21370140
                                ,21300209
                                , a_prikaz
                                ,e.Message)
                { HardError = true };
                throw e1;

            }
            catch (ArgumentException e)
            {
                GAdtInvalidArgumentException e1 = new GAdtInvalidArgumentException(
                        21370139
                        ,21300210
                        , a_prikaz
                        ,e.Message)
                { HardError = true };


                throw e1;
            }
            catch (Exception e)
            {
                throw new GAdtException(21370138
                     , 21300211
                     , a_prikaz
                     ,e.Message )
                { HardError = true };


            }

            // sledování ##WHILE     a hodnoty

            if (o is Boolean)
            {
                if ((Boolean)o)
                {

                    // The loop point records the header command, which ENDWHILE and CONTINUE use
                    // to seek back. It also records the current IF and TRY stacks.
                    _while_stack.Push(new GWhilePoint(a_prikaz, _if_stack, _try_stack));

                }
                else
                {
                    // A false condition skips the body by scanning forward to the loop's end; no
                    // loop point is pushed.
                    ret = Hledej_Loop();
                }

            }
            else
            {
                // A condition that gives a non-boolean value, null included, is rejected rather
                // than treated as truthy.
                throw new GAdtInvalidTypeException(-131999
                    , 21300084
                    , a_prikaz, o?.GetType().ToString());

            }
            return ret;
        }
        /// <summary>
        /// Leaves the innermost loop. It pops its point and puts back the IF and TRY stacks held in
        /// it, which discards blocks opened inside the body, then skips forward past the loop's
        /// end.
        /// </summary>
        bool Delej_Exit(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            if (_while_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370102
                        , 21300201
                        , a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());

            }
            // An EXIT outside any loop is a syntax error reported with the script name and line.
            GWhilePoint whilePoint = _while_stack.Pop();
            _if_stack = whilePoint._if_stack;
            _try_stack = whilePoint._try_stack;


            _is_find_end_block = true;
            bool ret = Hledej_Loop();
            _is_find_end_block = false;
            return ret;
        }

        /// <summary>
        /// Pops the innermost loop point and moves the reader back to its header, so the condition
        /// is evaluated again. If it is still true, the header pushes a new point.
        /// </summary>
        bool Delej_Continue(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            if (_while_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370101
                    , 21300200
                    , a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            GWhilePoint whilePoint = _while_stack.Pop();
            _if_stack = whilePoint._if_stack;
            _try_stack = whilePoint._try_stack;

            GAdtCommand loop_command = whilePoint._adtCommand;
            // Stream position, character counters and line number are all restored, so positions
            // reported for later commands match the header's place in the script.
            _AdtScriptReader.Seek(loop_command.stream_position, loop_command.stream_position_peek);
            _AdtScriptReader.Set_akt_char_num(loop_command.from_char - 1);
            _AdtScriptReader.Set_akt_line_char_num(loop_command.from_line_char);
            // As in ENDWHILE, the line counter goes back to the header's line.
            _AdtScriptReader.Set_akt_line_num(loop_command.from_line);
            _AdtScriptReader.Set_last_char(';');


            return true;
        }
        /// <summary>
        /// Closes one loop pass. It pops the loop point and jumps back to the header, whose
        /// DO_WHILE then decides whether to run again or skip to the end.
        /// </summary>
        bool Delej_EndWhile(GAdtCommand a_prikaz)
        {

            if (_while_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370100, 21300199, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }

            GWhilePoint whilePoint = _while_stack.Pop();

            // Only in run mode, IF and TRY blocks must be balanced inside the body. The stack
            // sizes are compared with those recorded at loop entry, and a difference is a syntax
            // error.
            if (_AdtEvalEng.run_rezim == VRUNREZIM.eRun)
            {
                if (_if_stack.Count != whilePoint._if_stack.Count)
                {
                    throw new GAdtInvalidSyntaxException(21370067, 21300118, a_prikaz);
                }

                if (_try_stack.Count != whilePoint._try_stack.Count)
                {
                    throw new GAdtInvalidSyntaxException(21370068, 21300119, a_prikaz);
                }
            }

            GAdtCommand loop_command = whilePoint._adtCommand;

            _AdtScriptReader.Seek(loop_command.stream_position, loop_command.stream_position_peek);
            _AdtScriptReader.Set_akt_char_num(loop_command.from_char - 1);
            _AdtScriptReader.Set_akt_line_char_num(loop_command.from_line_char);
            _AdtScriptReader.Set_akt_line_num(loop_command.from_line);
            _AdtScriptReader.Set_last_char(';');


            return true;
        }
        /// <summary>
        /// Evaluates the condition after "--##IF". A true result pushes the command onto _if_stack.
        /// A false result scans forward to the next ELSE branch or ENDIF.
        /// </summary>
        bool Delej_If(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool ret = true;

            // vyhodnocení výrazu

            string val = a_prikaz.command_text;
            string var = GStrFce.CutFrom(val, val.ToUpper(), "--##IF", false);
            // The last four characters are dropped without checking what they are, unlike
            // DO_WHILE, which verifies "LOOP".
            var = GStrFce.Left(var, var.Length - 4);
            object o = null;
            try
            {
                o = a_AdtEvalEng.Evaluate(var);
            }
            catch (InvalidCastException e)
            {
                GAdtInvalidTypeException e1 = new GAdtInvalidTypeException(
                            21370132
                            ,21300203
                            , a_prikaz
                            , e.Message)
                { HardError = true };
                throw e1;
            }
            catch (ArgumentException e)
            {

                GAdtInvalidArgumentException e1 = new GAdtInvalidArgumentException(
                        21370134
                        ,21300205
                        , a_prikaz
                        ,e.Message)
                { HardError = true };

                throw e1;

            }
            catch (Exception e)
            {
                GAdtException e1 = new GAdtException(21370133
                        , 21300204
                        , a_prikaz,
                        e.Message)
                { HardError = true };
                throw e1;
            }

            // A null condition has its own error, separate from the non-boolean case below.
            if (o == null)
            {
                throw new GAdtInvalidTypeException(21370094
                        , 21300194
                        , a_prikaz);
            }

            // sledování ##IF     a hodnoty
            if (o is Boolean)
            {
                if ((Boolean)o)
                {

                    _if_stack.Push(a_prikaz);

                }
                else
                {
                    _is_find_end_block = true;
                    ret = Hledej_ElseOrEndIf(a_AdtEvalEng);
                    _is_find_end_block = false;
                }

            }
            else

            {
                throw new GAdtInvalidTypeException(-131998
                    , 21300083
                    , a_prikaz
                    , o.GetType().ToString());

            }
            return ret;
        }

        /// <summary>
        /// Executing an ELSEIF means the preceding branch ran. Its IF entry is popped and
        /// everything up to ENDIF is skipped, so no later branch of the same IF runs.
        /// </summary>
        bool Delej_ElseIf(GAdtCommand a_prikaz)
        {
            if (_if_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370103
                    , 21300202
                    , a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());

            }

            // The entry is popped before the scan, so the block counts as closed by the time ENDIF
            // is reached.
            _if_stack.Pop();

            _is_find_end_block = true;
            bool ret = Hledej_EndIf();
            _is_find_end_block = false;

            return ret;
        }

        /// <summary>
        /// Same as ELSEIF: reaching ELSE by normal execution ends the taken branch, pops its entry
        /// and skips the ELSE part up to ENDIF.
        /// </summary>
        bool Delej_Else(GAdtCommand a_prikaz)
        {
            if (_if_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370098
                    , 21300197
                    , a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());

            }
            _if_stack.Pop();
            _is_find_end_block = true;
            bool ret = Hledej_EndIf();
            _is_find_end_block = false;
            return ret;
        }

        /// <summary>
        /// Closes an IF whose branch ran to the end. An ENDIF with nothing open is a syntax error
        /// reporting the script name and line.
        /// </summary>
        bool Delej_EndIf(GAdtCommand a_prikaz)
        {

            if (_if_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370020
                        , 21300112
                        , a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }

            _if_stack.Pop();
            return true;
        }

        /// <summary>
        /// The try point records the command and the current WHILE and IF stacks. Nothing is
        /// evaluated here.
        /// </summary>
        bool Delej_Try(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            _try_stack.Push(new GTryCatchPoint(a_prikaz, _while_stack, _if_stack));
            return true;
        }

        /// <summary>
        /// Reaching CATCH by normal execution means the try body finished without error. The try
        /// point is popped and the catch part is skipped up to ENDTRY.
        /// </summary>
        bool Delej_Catch(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            if (_try_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370099
                    , 21300198
                    , a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());

            }
            _try_stack.Pop();
            _is_find_end_block = true;
            bool ret = Hledej_EndTry();
            _is_find_end_block = false;
            return ret;
        }

        /// <summary>
        /// Nothing to do: the try point has already been popped at CATCH, so ENDTRY only marks the
        /// end of the block.
        /// </summary>
        bool Delej_EndTry(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return true;
        }

        /// <summary>
        /// The text after "ERROR" is taken from the upper-cased command, so the keywords match in
        /// any case. STOP and IGNORE set err_stop; PIS and NEPIS set err_pis.
        /// </summary>
        bool Delej_Error(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string val = GStrFce.CutFrom(a_prikaz.command_text.ToUpper(), "ERROR", false);
            switch (val.Trim())
            {
                case "STOP":
                    a_AdtEvalEng.SetVar("Var.err_stop", true);
                    break;
                case "IGNORE":
                    a_AdtEvalEng.SetVar("Var.err_stop", false);
                    break;
                case "NEPIS":
                    a_AdtEvalEng.SetVar("Var.err_pis", false);
                    break;
                case "PIS":
                    a_AdtEvalEng.SetVar("Var.err_pis", true);
                    break;
                default:
                    // An unknown keyword throws without a command attached, unlike most handlers
                    // here.
                    throw new GAdtInvalidSyntaxException(
                        21370012, 21300117, null);
            }
            return true;
        }

        /// <summary>
        /// Sets the separator variable through SetLVar, not SetVar. ZNAK2 gives ";;" and ZNAK1
        /// gives ";". Any other word is a syntax error with no command attached.
        /// </summary>
        bool Delej_Separ(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string val = GStrFce.CutFrom(a_prikaz.command_text.ToUpper(), "SEPAR", false);
            switch (val.Trim())
            {
                case "ZNAK2":
                    a_AdtEvalEng.SetLVar("Var.separ_znak", ";;");
                    break;
                case "ZNAK1":
                    a_AdtEvalEng.SetLVar("Var.separ_znak", ";");
                    break;
                default:
                    throw new GAdtInvalidSyntaxException(
                        21370019, 21300116, null);
            }

            return true;
        }

        bool Delej_Ignore(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // The text between the parentheses comes from the upper-cased command, so err_ignore
            // is always stored in upper case: "(x1)" is stored as "X1".
            string val = GStrFce.CutFromTo(a_prikaz.command_text.ToUpper(), "(", ")", false);
            val = val.Trim();
            a_AdtEvalEng.SetVar("Var.err_ignore", val);
            return true;
        }
        #endregion
    }
}
