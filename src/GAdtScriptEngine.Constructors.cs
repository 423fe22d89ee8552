/*
 * Wraps a GAdtEvaluationEngine and drives it as a script engine. The constructors create the
 * evaluation engine, hook its callbacks back into this class, create a fresh temporary directory,
 * and seed script variables for the file, machine, application revision and default SQL, log and
 * error settings. The Delej_* methods cut the argument text out of a command and pass it to the
 * matching evaluation-engine method. The Hledej_* methods read commands forward with _skip_command
 * set, logging each skipped one, and recurse on nested IF, TRY or WHILE so that the matching
 * ENDIF, CATCH, ENDTRY or ENDLOOP is found. The properties forward state between the reader, the
 * evaluation engine and callers, and the private handlers pass evaluation-engine events and
 * requests on to this engine's events and routines.
 */
using Telvovio.General;
using Telvovio.Support.AdtEvaluationEngine;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Telvovio.Support.AdtScriptEngine
{

    public partial class GAdtScriptEngine : IDisposable
    {
        /// <summary>
        /// Engine version, copied into the evaluation engine by the main constructor through
        /// Script_engine_version.
        /// </summary>
        private int _script_engine_version = 1;

        #region konstruktory
        /// <summary>
        /// Main constructor; the others chain to it. The evaluation engine must exist and have its
        /// handlers attached before any SetVar call below. A null parent marks this as a top-level
        /// engine.
        /// </summary>
        public GAdtScriptEngine(IGAdtScriptSourceManager a_scriptManager, IGAdtScriptReader a_AdtScriptReader, System.Threading.CancellationToken a_cancelation_token)
        {
            _AdtScriptSourceManager = a_scriptManager;
            _AdtScriptReader = a_AdtScriptReader;
            _script_name = _AdtScriptReader.script_name;
            _cancelation_token = a_cancelation_token;
            _ParentAdtScrEng = null;
            // The evaluation engine shares this engine's cancellation token and script name. Its
            // script_stack starts as the script name, and the script_stack property below appends
            // the current line to it.
            _AdtEvalEng = new GAdtEvaluationEngine(_cancelation_token, _script_name);
            _AdtEvalEng.Script_engine_version = this.Script_engine_version;
            _AdtEvalEng.script_stack = _script_name;
            _AdtEvalEng.CacheExpressions = false;
            // Notifications are added with +=, so other subscribers are kept. The request
            // callbacks below are assigned with =, which replaces any earlier handler, so only
            // this engine answers include, load, unload, SQL-read and get-file requests.
            _AdtEvalEng.OnVarValueChanged += new OnVarValueChangedDelegate(VarChanged);
            _AdtEvalEng.OnDatabaseChanged += new OnDatabaseChangedDelegate(DatabaseChanged);
            _AdtEvalEng.OnDisplayRequred += new OnDisplayRequredDelegate(DisplayRequred);
            //
            _AdtEvalEng.OnIncludeRequred = new OnIncludeRequredDelegate(IncludeRequred);
            _AdtEvalEng.OnLoadScriptRequred = new OnLoadScriptRequredDelegate(LoadRequred);
            _AdtEvalEng.OnUnLoadScriptRequred = new OnUnLoadScriptRequredDelegate(UnLoadRequred);
            _AdtEvalEng.OnVarReadFromSqlRequred = new OnVarReadFromSqlRequredDelegate(VarReadFromSqlRequred);
            _AdtEvalEng.OnGetFileRequred = new OnGetFileRequredDelegate(GetFileRequred);

            string temp_folder_root = Path.GetTempPath();
            string temporary_dir = temp_folder_root;
            // Tries up to 50 random names under the system temp folder, and creates and keeps the
            // first one that does not exist yet. If all 50 exist, temporary_dir is left holding
            // the last generated name, and that directory is not created here.
            for (int i = 0; i < 50; i++)
            {
                temporary_dir = Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()));

                if (!Directory.Exists(temporary_dir))
                {
                    Directory.CreateDirectory(temporary_dir);
                    break;
                }
            }

            // File variables point at the real file only when the source is "editor" or "file" and
            // the name is a valid, existing path. Otherwise they point into the temporary
            // directory. For example, "C:\s\a.adt" gives file_path "C:\s\" and file_name "a.adt",
            // while a plain "a.adt" gives full_file_path of the temporary directory plus "\a.adt".
            if (
                a_scriptManager.ScriptSource.In("editor", "file") &&
                GFileUtils.IsValidPathCharacters(_script_name) &&
                File.Exists(_script_name))
            {
                _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
                // The trailing backslash lets a script join file_path and a file name directly.
                _AdtEvalEng.SetVar("Var.file_path", Path.GetDirectoryName(_script_name) + "\\");
                _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
            }
            else
            {
                _AdtEvalEng.SetVar("Var.file_path", temporary_dir + "\\");
                _AdtEvalEng.SetVar("Var.full_file_path", temporary_dir + "\\" + Path.GetFileName(_script_name));
                _AdtEvalEng.SetVar("Var.file_name", (Path.GetFileName(_script_name)));
            }

            // Any single-byte encoding is reported as "ASCII", whatever its code page. Otherwise
            // BodyName is uppercased with its hyphens removed, so "utf-8" becomes "UTF8".
            if (_AdtScriptReader.encoding.IsSingleByte)
            {
                _AdtEvalEng.SetVar("Var.file_is_unicode", "false");
                _AdtEvalEng.SetVar("Var.file_encoding", "ASCII");
            }
            else
            {
                _AdtEvalEng.SetVar("Var.file_is_unicode", "true");
                _AdtEvalEng.SetVar("Var.file_encoding", _AdtScriptReader.encoding.BodyName.ToUpper().Replace("-", ""));
            }
            _AdtEvalEng.SetGVar("Var.script_source", _AdtScriptSourceManager.ScriptSource);
            // Both branches store the same adz_file_name; only the is_adz flag depends on whether
            // the source is "adz".
            if (_AdtScriptSourceManager.ScriptSource == "adz")
            {
                _AdtEvalEng.SetGVar("Var.is_adz", true);
                _AdtEvalEng.SetGVar("Var.adz_file_name", _AdtScriptSourceManager.AdzFileName);
            }
            else
            {
                _AdtEvalEng.SetGVar("Var.is_adz", false);
                _AdtEvalEng.SetGVar("Var.adz_file_name", _AdtScriptSourceManager.AdzFileName);
            }
            _AdtEvalEng.SetGVar("Var.temporary_dir", temporary_dir);
            _AdtEvalEng.SetGVar("Var.computer_name", System.Environment.MachineName);
            _AdtEvalEng.SetGVar("Var.logon_name", System.Environment.UserName);

            // The app_verze, app_faze and app_revize variables are set only when ReadAppParams
            // returns a revision; on null they are not created here.
            GRevize revize = GAdtAppUtils.ReadAppParams();
            if (revize != null)
            {
                _AdtEvalEng.SetGVar("Var.app_verze", revize.VerzeTxtShort);
                _AdtEvalEng.SetGVar("Var.app_faze", revize.Faze);
                _AdtEvalEng.SetGVar("Var.app_revize", revize.Revize);
            }
            _AdtEvalEng.SetGVarByDatabase(null);
            // Local defaults: ";;" separators, zeroed SQL status values, interactive run type, ADS
            // mode, empty log, out and error file names, and errors stopping and being written.
            _AdtEvalEng.SetLVar("Var.separ_znak", ";;");
            _AdtEvalEng.SetLVar("Var.out_separ_znak", ";;");
            _AdtEvalEng.SetLVar("Var.sqlcode", 0);
            _AdtEvalEng.SetLVar("Var.sqldbcode", 0);
            _AdtEvalEng.SetLVar("Var.sqlerrtext", "");
            _AdtEvalEng.SetLVar("Var.sqlnrows", 0);
            _AdtEvalEng.SetLVar("Var.run_type", VRUNTYPE.Interaktive.ToString());
            _AdtEvalEng.SetLVar("Var.run_rezim", VRUNREZIM.ADS.ToString());
            _AdtEvalEng.SetLVar("Var.unl_unicode", true);
            _AdtEvalEng.SetLVar("Var.unl_config", true);
            _AdtEvalEng.SetLVar("Var.akt_adt_cmd", "");
            _AdtEvalEng.SetLVar("Var.akt_sql_cmd", "");
            _AdtEvalEng.SetLVar("Var.last_cmd_duration", 0);
            _AdtEvalEng.SetLVar("Var.last_sql_cmd_duration", 0);
            // The running totals are stored as long (0L), while the per-command durations start as
            // int 0.
            _AdtEvalEng.SetGVar("Var.total_cmd_duration", 0L);
            _AdtEvalEng.SetGVar("Var.total_sql_cmd_duration", 0L);
            _AdtEvalEng.SetLVar("Var.log_file", "");
            _AdtEvalEng.SetLVar("Var.out_file", "");
            _AdtEvalEng.SetLVar("Var.err_file", "");
            _AdtEvalEng.SetLVar("Var.s_log_file", "");
            _AdtEvalEng.SetLVar("Var.log_all", true);
            _AdtEvalEng.SetLVar("Var.log_unicode", true);
            _AdtEvalEng.SetLVar("Var.err_stop", true);
            _AdtEvalEng.SetLVar("Var.err_pis", true);
            _AdtEvalEng.SetLVar("Var.remove_comments", false);
            _AdtEvalEng.SetLVar("Var.err_ignore", "");
            _AdtEvalEng.SetLVar("Var.err_nepis", "");
            _AdtEvalEng.SetLVar("Var.task_id", 0);
            // Date and time are captured once, at construction. The escaped colons in the time
            // format are literal, so a culture with a different time separator still yields
            // "HH:mm:ss".
            _AdtEvalEng.SetLVar("Var.today", DateTime.Today.ToString("yyyy-MM-dd"));
            _AdtEvalEng.SetLVar("Var.now", DateTime.Now.ToString(@"HH\:mm\:ss"));

            // _initRegex has an empty body, so this call does nothing.
            _initRegex();
        }

        /// <summary>
        /// Runs the main constructor first, then sets each entry through SetVarFromParent. A null
        /// dictionary throws in the foreach.
        /// </summary>
        public GAdtScriptEngine(IGAdtScriptSourceManager a_scriptManager, IGAdtScriptReader a_AdtScriptReader, System.Threading.CancellationToken a_cancelation_token, Dictionary<string, object> a_values) : this(a_scriptManager, a_AdtScriptReader, a_cancelation_token)
        {
            foreach (KeyValuePair<string, object> item in a_values)
            {
                AdtEvalEng.SetVarFromParent(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Like the constructor above, but entries go through plain SetVar. A given database
        /// replaces the evaluation engine's external database; null leaves it unchanged.
        /// </summary>
        public GAdtScriptEngine(IGAdtScriptSourceManager a_scriptManager, IGAdtScriptReader a_AdtScriptReader, System.Threading.CancellationToken a_cancelation_token, Dictionary<string, object> a_values, GDatabase database) : this(a_scriptManager, a_AdtScriptReader, a_cancelation_token)
        {
            foreach (KeyValuePair<string, object> item in a_values)
            {
                AdtEvalEng.SetVar(item.Key, item.Value);
            }
            if (database != null) AdtEvalEng.ExternalDatabase = database;
        }
        #endregion konstruktory
        #region metoda načtení prikazu

        #region delej_nepis
        /// <summary>
        /// Uppercases the whole command, takes the part cut between "(" and ")", trims it and
        /// stores it in Var.err_nepis. For example, "nepis( -1, 42 )" stores "-1, 42". The method
        /// returns true every time.
        /// </summary>
        private bool Delej_Nepis(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string txt = a_prikaz.command_text.ToUpper().CutFromTo("(", ")", false);
            txt = txt.Trim();
            a_AdtEvalEng.SetVar("Var.err_nepis", txt);
            return true;
        }
        #endregion delej_nepis

        #region delej_include
        /// <summary>
        /// Splits the argument into a target and the data passed with it. If the argument holds
        /// "[", the data is the bracketed part and the target is what comes before "[". Otherwise
        /// the data is what follows the first comma and the target is what comes before it.
        /// </summary>
        private object Delej_Include(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string sWhat = a_prikaz.command_text.CutFromTo("(", ")", false);

            string dataToSet = "";

            if (sWhat.Contains("["))
            {
                dataToSet = sWhat.CutFromTo("[", "]", false);
                sWhat = sWhat.CutTo("[", false);
            }
            else
            {
                dataToSet = sWhat.CutFrom(",");
                // Appending a comma means CutTo finds a comma even when the argument has none, so
                // the whole argument becomes the target.
                sWhat = (sWhat + ",").CutTo(",", false);
            }

            sWhat = sWhat.Trim();

            // A target that neither starts with "Var." (any case) nor names a known constant is
            // wrapped in single quotes and treated as a literal. For example, lib.adt becomes
            // 'lib.adt', while Var.path is passed unchanged as a variable reference.
            if (!sWhat.StartsWith("Var.", StringComparison.OrdinalIgnoreCase) && !a_AdtEvalEng.Constants.ContainsKey(sWhat))
            {
                sWhat = "'" + sWhat + "'";
            }

            object value = a_AdtEvalEng.Delej_Include(a_prikaz, sWhat, dataToSet);

            // Copies a halt raised during the include into this engine, so that IsHalt reports it.
            if (a_AdtEvalEng.IsHalt)
            {
                this._is_halt = true;
            }

            return value;
        }
        #endregion delej_include

        #region delej_return
        private bool Delej_Return(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string whatToValue;
            string whatFromValue;
            whatToValue = a_prikaz.command_text.SubsSubstr("(", ")");
            // Reads the value from the parenthesised part. If that is blank, it falls back to the
            // text after the RETURN keyword, which is found in an uppercased copy so any letter
            // case matches while the value keeps its own case.
            whatFromValue = a_prikaz.command_text.CutFromTo(whatToValue, "(", ")", false);
            if (whatFromValue.Trim() == String.Empty)
            {
                whatFromValue = a_prikaz.command_text.CutFrom(a_prikaz.command_text.ToUpper(), "RETURN", false);
            }

            return a_AdtEvalEng.Delej_Return(whatFromValue);
        }
        #endregion delej_return

        #region delej_throw
        private bool Delej_Throw(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string whatFromValue;
            whatFromValue = a_prikaz.command_text.CutFromTo("(", ")", false);
            // Same fallback as Delej_Return: if the parentheses yield blank text, it uses whatever
            // follows the THROW keyword, matched in any case.
            if (whatFromValue.Trim() == String.Empty)
            {
                whatFromValue = a_prikaz.command_text.CutFrom(a_prikaz.command_text.ToUpper(), "THROW", false);
            }

            return _AdtEvalEng.Delej_Throw(a_prikaz, whatFromValue);
        }
        #endregion delej_throw

        #region delej_messageBox
        private bool Delej_MessageBox(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            string whatFromValue;
            whatFromValue = a_prikaz.command_text.CutFromTo("(", ")", false);
            return _AdtEvalEng.Delej_Message(a_prikaz, whatFromValue);
        }
        #endregion delej_messageBox

        #region delej_pause
        private bool Delej_Pause(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return _AdtEvalEng.Delej_Pause(a_prikaz);
        }
        #endregion delej_pause

        #region delej_onerror
        private bool Delej_OnError(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // OnError always reports that the script should continue; registering the handler is
            // left to the evaluation engine.
            bool should_continue = true;

            string whatTo;
            // The text inside the parentheses is passed to the evaluation engine as the first
            // argument.
            whatTo = a_prikaz.command_text.CutFromTo("(", ")", false);
            string whatFrom;
            // Text after the closing parenthesis, with the INCLUDE keyword removed, names what to
            // include on error; the keyword is found in any case and the name keeps its case.
            whatFrom = a_prikaz.command_text.CutFrom(")", false);
            whatFrom = whatFrom.CutFrom(whatFrom.ToUpper(), "INCLUDE", false);
            whatFrom = whatFrom.Trim();

            _AdtEvalEng.Delej_OnError(a_prikaz, whatTo, whatFrom);
            return should_continue;
        }
        #endregion delej_onerror

        #region hledej_elseorendif
        /// <summary>
        /// Skips a branch whose condition failed. It reads and logs commands until it reaches a
        /// branch to enter or the closing ENDIF. A nested IF is skipped whole through Hledej_EndIf,
        /// so its ENDIF, ELSE or ELSEIF cannot end this search. The method returns false only when
        /// the script ends first, and it restores _skip_command before returning.
        /// </summary>
        private bool Hledej_ElseOrEndIf(GAdtEvaluationEngine a_AdtEvalEng)
        {
            bool should_continue = true;
            bool old_skip_command = _skip_command;
            _skip_command = true;

            GAdtCommand prikaz = null;

            do
            {
                prikaz = ReadNextCommand();

                if (prikaz != null)
                {
                    _AdtEvalEng.LogSkippedCommand(prikaz);

                    if (prikaz.command_type == "IF")
                    {
                        should_continue = Hledej_EndIf();
                    }
                    else if (prikaz.command_type == "ENDIF")
                    {
                        // Reaching ENDIF without entering any branch leaves _if_stack unchanged.
                        break;
                    }
                    else if (prikaz.command_type == "ELSEIF")
                    {
                        string elseIfText = prikaz.command_text;
                        string thenclause = elseIfText.CutFrom(elseIfText.ToUpper(), "--##ELSEIF", false);
                        thenclause = thenclause.Trim();
                        // The condition is the text after "--##ELSEIF" and must end in THEN in any
                        // case. For example, "--##ELSEIF Var.x > 1 then" leaves "Var.x > 1 " to
                        // evaluate once the four THEN characters are cut off.
                        if (!(thenclause.EndsWith("THEN", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            throw new Exception("ELSEIF - Chyba při vyhodnocení výrazu - musí končit THEN: " + thenclause);
                        }
                        thenclause = thenclause.Left(thenclause.Length - "THEN".Length);
                        object o_val;
                        // Evaluation failures are turned into hard script errors. An
                        // InvalidCastException becomes a type error, an ArgumentException becomes
                        // an argument error, and anything else becomes a general GAdtException.
                        try
                        {
                            o_val = a_AdtEvalEng.Evaluate(thenclause);
                        }
                        catch (InvalidCastException e)
                        {
                            throw new GAdtInvalidTypeException(21370137, 21300208, prikaz, e.Message) { HardError = true };
                        }
                        catch (ArgumentException e)
                        {
                            throw new GAdtInvalidArgumentException(21370136, 21300207, prikaz, e.Message) { HardError = true };
                        }
                        catch (Exception e)
                        {
                            throw new GAdtException(21370135, 21300206, prikaz, e.Message) { HardError = true };
                        }
                        // A true result enters this ELSEIF, and a false one keeps scanning for the
                        // next branch. A result that is not a bool is an error rather than being
                        // treated as false.
                        if (o_val is bool)
                        {
                            if ((bool)o_val)
                            {
                                // Records the entered ELSEIF branch on _if_stack before stopping
                                // the search.
                                _if_stack.Push(prikaz);

                                break;
                            }
                        }
                        else
                        {
                            throw new Exception("ELSEIF - Chyba při vyhodnocení podmínky výrazu: " + thenclause);
                        }
                    }
                    else if (prikaz.command_type == "ELSE")
                    {
                        // ELSE is entered without a condition and is pushed like a true ELSEIF.
                        _if_stack.Push(prikaz);

                        break;
                    }
                }
                else
                {
                    // A null command means the script ended with no matching branch or ENDIF;
                    // false is returned to the caller.
                    should_continue = false;
                }

            } while (prikaz != null && should_continue);

            _skip_command = old_skip_command;
            return should_continue;
        }
        #endregion hledej_elseorendif

        #region hledej_endif
        /// <summary>
        /// Skips an entire IF block, ignoring its ELSE and ELSEIF, up to the matching ENDIF.
        /// Nesting is handled by recursion. In "IF a / IF b / ENDIF / ENDIF", the inner call
        /// consumes the first ENDIF and the outer loop stops at the second. It returns false if the
        /// script ends first.
        /// </summary>
        private bool Hledej_EndIf()
        {
            bool should_continue = true;
            bool old_skip_command = _skip_command;
            _skip_command = true;

            GAdtCommand prikaz = null;

            do
            {
                prikaz = ReadNextCommand();

                if (prikaz != null)
                {
                    _AdtEvalEng.LogSkippedCommand(prikaz);

                    if (prikaz.command_type == "IF")
                    {
                        should_continue = Hledej_EndIf();
                    }
                    else if (prikaz.command_type == "ENDIF")
                    {
                        break;
                    }
                }
                else
                {
                    should_continue = false;
                }

            } while (prikaz != null && should_continue);

            _skip_command = old_skip_command;
            return should_continue;
        }
        #endregion hledej_endif

        #region hledej_catch
        /// <summary>
        /// Skips forward to the CATCH that belongs to the current TRY, passing over whole nested
        /// TRY blocks through Hledej_EndTry. It returns the trimmed text in the CATCH's
        /// parentheses, taken from command_text_orig so its case is kept. Empty parentheses give
        /// "", and a script that ends first gives null.
        /// </summary>
        private string Hledej_Catch()
        {
            string catchType = null;

            bool should_continue = true;
            bool old_skip_command = _skip_command;
            _skip_command = true;

            GAdtCommand prikaz = null;

            do
            {
                prikaz = ReadNextCommand();

                if (prikaz != null)
                {
                    _AdtEvalEng.LogSkippedCommand(prikaz);

                    if (prikaz.command_type == "TRY")
                    {
                        should_continue = Hledej_EndTry();
                    }
                    else if (prikaz.command_type == "CATCH")
                    {
                        catchType = prikaz.command_text_orig.CutFromTo("(", ")", false);
                        catchType = catchType.Trim();
                        break;
                    }
                }
                else
                {
                    should_continue = false;
                }

            } while (prikaz != null && should_continue);

            _skip_command = old_skip_command;
            return catchType;
        }
        #endregion hledej_catch

        #region hledej_endtry
        /// <summary>
        /// Skips to the ENDTRY that matches the current TRY, recursing on nested TRY blocks. It
        /// returns false if the script ends before that.
        /// </summary>
        private bool Hledej_EndTry()
        {
            bool should_continue = true;
            bool old_skip_command = _skip_command;
            _skip_command = true;

            GAdtCommand prikaz = null;

            do
            {
                prikaz = ReadNextCommand();

                if (prikaz != null)
                {
                    _AdtEvalEng.LogSkippedCommand(prikaz);

                    if (prikaz.command_type == "TRY")
                    {
                        should_continue = Hledej_EndTry();
                    }
                    else if (prikaz.command_type == "ENDTRY")
                    {
                        break;
                    }
                }
                else
                {
                    should_continue = false;
                }

            } while (prikaz != null && should_continue);

            _skip_command = old_skip_command;
            return should_continue;
        }
        #endregion hledej_endtry

        #region hledej_loop
        /// <summary>
        /// Skips to the ENDLOOP that matches the current WHILE. Each nested WHILE consumes its own
        /// ENDLOOP through recursion. It returns false if the script ends first.
        /// </summary>
        private bool Hledej_Loop()
        {
            bool should_continue = true;
            bool old_skip_command = _skip_command;
            _skip_command = true;

            GAdtCommand prikaz = null;

            do
            {
                prikaz = ReadNextCommand();

                if (prikaz != null)
                {
                    _AdtEvalEng.LogSkippedCommand(prikaz);

                    if (prikaz.command_type == "WHILE")
                    {
                        should_continue = Hledej_Loop();
                    }
                    else if (prikaz.command_type == "ENDLOOP")
                    {
                        break;
                    }
                }
                else
                {
                    should_continue = false;
                }
            } while (prikaz != null && should_continue);

            _skip_command = old_skip_command;
            return should_continue;
        }

        #endregion hledej_loop

        #region double_separ_znak
        /// <summary>
        /// While _is_find_end_block is set, the getter reports true whatever the evaluation engine
        /// holds. The setter still writes to the evaluation engine, so the stored value applies
        /// again once that flag clears.
        /// </summary>
        protected bool double_separ_znak
        {
            get
            {
                if (this._is_find_end_block)
                {
                    return true;
                }
                else
                {
                    return _AdtEvalEng.double_separ_znak;
                }
            }
            set
            {
                _AdtEvalEng.double_separ_znak = value;
            }
        }
        #endregion

        #region _initRegex
        private void _initRegex()
        {
        }
        #endregion

        #endregion metoda načtení prikazu

        /// <summary>
        /// Returns the first a_delka characters, or the whole text when it is shorter. A negative
        /// length makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private static string Left(string a_text, int a_delka)
        {
            string result;
            if (a_delka > a_text.Length)
            {
                result = a_text;
            }
            else
            {
                result = a_text.Substring(0, a_delka);
            }
            return result;
        }

        public int Script_engine_version { get {
                return _script_engine_version;
            } }
        public bool IsHalt { get {
                return _is_halt;
            } }

        public IGAdtScriptSourceManager AdtScriptSourceManager { get {
                return _AdtScriptSourceManager;
            } }

        public IGAdtScriptReader AdtScriptReader
        {
            get
            {
                return _AdtScriptReader;
            }
        }
        public long stream_end_position
        {
            get
            {
                return _AdtScriptReader.stream_end_position;
            }
        }
        public GAdtEvaluationEngine AdtEvalEng
        {
            get
            {
                return _AdtEvalEng;
            }
        }
        public Dictionary<string, object> OutputVariables
        {
            get { return _AdtEvalEng.OutputVariables; }
        }
        public GAdtScriptEngine ParentAdtScrEng
        {
            get
            {
                return _ParentAdtScrEng;
            }
        }

        #region script_name 
        /// <summary>
        /// The setter changes only this field. The name and script_stack already passed to the
        /// evaluation engine by the constructor are not updated.
        /// </summary>
        public string script_name
        {
            get
            {
                return this._script_name;
            }
            set
            {
                _script_name = value;
            }
        }
        #endregion

        #region script_stack
        /// <summary>
        /// Appends the reader's 1-based current line to the evaluation engine's stack, adding the
        /// percentage when the reader supplies one. For example, stack "main.adt", akt_line_num 9
        /// and percent "40" give "main.adt[10] (40%)", and an empty percent gives "main.adt[10]".
        /// </summary>
        public string script_stack
        {
            get
            {
                if (this.AdtScriptReader.percent_position == "")
                {
                    return AdtEvalEng.script_stack + "[" + (this.AdtScriptReader.akt_line_num + 1).ToString() + "]";
                }
                else
                {
                    return AdtEvalEng.script_stack + "[" + (this.AdtScriptReader.akt_line_num + 1).ToString() + "] (" + (AdtScriptReader.percent_position) + "%)";
                }
            }
        }
        #endregion

        #region percent_position
        public string percent_position
        {
            get
            {
                return this._AdtScriptReader.percent_position;
            }
        }
        #endregion

        #region is_gui
        /// <summary>
        /// jde o gui
        /// </summary>
        public bool is_gui
        {
            get
            {
                return _AdtEvalEng.is_gui;
            }
            set
            {
                _AdtEvalEng.is_gui = value;
            }
        }
        #endregion is_gui

        /// <summary>
        /// Write-only; the value goes straight to the evaluation engine, and Database reads back
        /// whatever database the evaluation engine reports.
        /// </summary>
        public GDatabase ExternalDatabase
        {
            set
            {
                _AdtEvalEng.ExternalDatabase = value;
            }
        }
        public GDatabase Database
        {
            get
            {
                return _AdtEvalEng.Database;
            }
        }
        /// <summary>
        /// Wraps the plain-text password in a GSecureString and uses the overload below.
        /// </summary>
        public bool DbConnect(string a_profil, string a_login, string a_passwd, string a_faze = "")
        {
            return DbConnect(a_profil, a_login, new GSecureString(a_passwd), a_faze);
        }
        /// <summary>
        /// Passes false as the fourth argument of the evaluation engine's DbConnect; a_faze
        /// defaults to an empty string.
        /// </summary>
        public bool DbConnect(string a_profil, string a_login, IPasswordSecret a_passwd, string a_faze = "")
        {
            return _AdtEvalEng.DbConnect(a_profil, a_login, a_passwd, false, a_faze);
        }
        /// <summary>
        /// The setter keeps the evaluation engine on the same token. Assigning only the field would
        /// leave the evaluation engine watching the old token.
        /// </summary>
        public System.Threading.CancellationToken Cancelation_token
        {
            get { return _cancelation_token; }
            set
            {
                _cancelation_token = value;
                _AdtEvalEng.Cancelation_token = _cancelation_token;
            }
        }

        /// <summary>
        /// Client syncronization context related to thread in which script was run, 
        /// used for execution of asyncronous commands in same sync context
        /// </summary>
        public SynchronizationContext Synchronization_context
        {
            get { return _synchronization_context; }
            // Forwarded to the evaluation engine for the same reason as the cancellation token:
            // both engines must use one context.
            set
            {
                _synchronization_context = value;
                _AdtEvalEng.Synchronization_context = _synchronization_context;
            }
        }

        private int m_symbol_size = 9;
        private string _script_name = "";

        //stacks for commands if,while and try/catch 
        private Stack<GWhilePoint> _while_stack = new Stack<GWhilePoint>();
        /// <summary>
        /// Filled by Hledej_ElseOrEndIf when an ELSE or a true ELSEIF branch is entered.
        /// </summary>
        private Stack<GAdtCommand> _if_stack = new Stack<GAdtCommand>();
        private Stack<GTryCatchPoint> _try_stack = new Stack<GTryCatchPoint>();

        /// <summary>
        /// Builds a GAdtVariable only when AfterVarValueChanged has a subscriber, passing the name,
        /// value, type, precision, scope and task id through unchanged.
        /// </summary>
        private void VarChanged(string a_var_name, object a_var_value, VTYPE a_var_type, int? a_var_prec, VSCOPE a_platnost, int a_task_id)
        {
            if (AfterVarValueChanged != null)
            {
                GAdtVariable var_data = new GAdtVariable(a_var_name, a_var_value, a_var_type, a_var_prec, a_platnost, a_task_id);
                AfterVarValueChanged(var_data);
            }
        }
        /// <summary>
        /// Forwards the profile and login only; the task id is not passed on to
        /// AfterDatabaseChanged.
        /// </summary>
        private void DatabaseChanged(string a_profile, string a_login, int a_task_id)
        {
            if (AfterDatabaseChanged != null)
            {
                AfterDatabaseChanged(a_profile, a_login);
            }
        }

        #region sub_substr a DisplayRequred

        /// <summary>
        /// The lock serializes display requests, so one OnDisplayRequred call completes before the
        /// next begins. With no handler attached, a GAdtInternalException is thrown; otherwise the
        /// handler's response is returned, even if it is null.
        /// </summary>
        private GAdtDisplayResponse DisplayRequred(GAdtDisplayRequest a_request)
        {
            GAdtDisplayResponse result = null;
            lock (thisDisplayRequredLock)
            {
                //spusti eviden oznameni Requred
                if (OnDisplayRequred != null)
                {
                    result = OnDisplayRequred(a_request);
                }
                else
                {
                    throw new GAdtInternalException(21370018, 21300098, null);
                }
            }
            return result;
        }
        #endregion sub_substr a DisplayRequred

        #region sub_substr a ScriptRequred

        /// <summary>
        /// Evaluation-engine requests are answered by this engine: includes go to RunInclude, loads
        /// to DoLoad, unloads to DoUnLoad, SQL variable reads to RunReadFromSql and file requests
        /// to RunGetFile.
        /// </summary>
        private GAdtIncludeResponse IncludeRequred(GAdtIncludeRequest a_request)
        {            
            return RunInclude(a_request);
        }
        private GAdtLoadScriptResponse LoadRequred(GAdtLoadScriptRequest a_request)
        {
            return DoLoad(a_request);
        }
        private GAdtUnLoadScriptResponse UnLoadRequred(GAdtUnLoadScriptRequest a_request)
        {
            return DoUnLoad(a_request);
        }
        private GAdtVarReadFromSqlResponse VarReadFromSqlRequred(GAdtVarReadFromSqlRequest a_request)
        {
            return RunReadFromSql(a_request);
        }
        private GAdtGetFileResponse GetFileRequred(GAdtGetFileRequredRequest a_request)
        {
            return RunGetFile(a_request);
        }
        #endregion sub_substr a ScriptRequred
    }
}
