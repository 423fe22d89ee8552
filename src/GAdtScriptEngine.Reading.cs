/*
 * Reads script text line by line and turns it into GAdtCommand objects, and also holds the
 * constructor that sets up a child engine for a nested script. The constructor links a new
 * GAdtEvaluationEngine to the parent evaluation engine and publishes path and encoding variables
 * for the script. When the script exists only on disk, it can replace the source manager with a
 * disk-backed one. ReadNextCommand is the entry point: while _is_find_end_block is set,
 * ReadNextAdtCommand_internal reads one physical line, maps a leading "--##" token to a directive
 * type and strips trailing comments through VyhodKomentarRadek. Syntax errors raised while reading
 * are logged, printed, attached to the failing command, optionally shown in the GUI, and then
 * rethrown. The remaining helpers test single characters against fixed ASCII ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.IO;
using System.Threading;
using Telvovio.Support.EvaluationEngine;
using Telvovio.General;
using Telvovio.Support.AdtEvaluationEngine;
using Telvovio.Support.Database;
using Telvovio.Support.AdtScriptSourceManager;

namespace Telvovio.Support.AdtScriptEngine
{
    public partial class GAdtScriptEngine : IDisposable
    {
        /// <summary>
        /// Builds a child engine for a nested or included script. The command time totals, display
        /// handler and GUI flag come from the parent script engine, while the call stack, task id
        /// and include, load and file handlers come from the parent evaluation engine.
        /// a_ParentAdtScrEng and a_ParentEvalEng must both be non-null, or construction fails.
        /// </summary>
        public GAdtScriptEngine(
            IGAdtScriptSourceManager a_scriptManager,
            IGAdtScriptReader a_AdtScriptReader,
            CancellationToken a_cancelation_token,
            GAdtScriptEngine a_ParentAdtScrEng,
            GEvaluationEngine a_ParentEvalEng,
            bool a_is_macro
          )
        {
            this.total_command_time = a_ParentAdtScrEng.total_command_time;
            this.total_sql_command_time = a_ParentAdtScrEng.total_sql_command_time;
            _AdtScriptSourceManager = a_scriptManager;
            _AdtScriptReader = a_AdtScriptReader;
            // The script name comes from the reader, not from a parameter, so the reader must be
            // assigned before this line and before the path variables below are computed.
            _script_name = _AdtScriptReader.script_name;
            _cancelation_token = a_cancelation_token;

            _ParentAdtScrEng = a_ParentAdtScrEng;

            _AdtEvalEng = new GAdtEvaluationEngine(_cancelation_token, _script_name, a_ParentEvalEng, a_is_macro);
            // Each nesting level appends one line to the stack text, e.g. parent "main.adt" plus
            // child "inc.adt" gives "main.adt" + Environment.NewLine + "inc.adt".
            _AdtEvalEng.script_stack = a_ParentEvalEng.script_stack + Environment.NewLine + _script_name;
            _AdtEvalEng.task_id = a_ParentEvalEng.task_id;

            _AdtEvalEng.CacheExpressions = false;

            // Variable changes and database changes go to this engine's own handlers rather than
            // the parent's, and so do SQL variable reads (see the assignment below).
            _AdtEvalEng.OnVarValueChanged = VarChanged;
            _AdtEvalEng.OnDatabaseChanged = DatabaseChanged;

            _AdtEvalEng.OnDisplayRequred = a_ParentAdtScrEng.OnDisplayRequred;
            _AdtEvalEng.OnIncludeRequred = a_ParentEvalEng.OnIncludeRequred;
            _AdtEvalEng.OnLoadScriptRequred = a_ParentEvalEng.OnLoadScriptRequred;
            _AdtEvalEng.OnUnLoadScriptRequred = a_ParentEvalEng.OnUnLoadScriptRequred;
            _AdtEvalEng.OnVarReadFromSqlRequred = VarReadFromSqlRequred;
            _AdtEvalEng.OnGetFileRequred = a_ParentEvalEng.OnGetFileRequred;

            is_gui = a_ParentAdtScrEng.is_gui;

            // The branches set the same three variables but take the directory from different
            // places. A file source uses the real directory of the path. The editor and other
            // managers inherit the parent's Var.file_path. Only the last fallback looks at the
            // disk directly.
            if (a_scriptManager.ScriptSource == "file" && GFileUtils.IsValidPathCharacters(_script_name) && File.Exists(_script_name)) {
                _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
                // A trailing backslash is appended so that later code can join a directory and a
                // file name by plain concatenation, as the third branch does with the parent's
                // path.
                _AdtEvalEng.SetVar("Var.file_path", Path.GetDirectoryName(_script_name) + "\\");
                _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
            }
            else if (a_scriptManager.ScriptSource == "editor" && a_scriptManager.ScriptExists(_script_name))
            {
                _AdtEvalEng.SetVar("Var.file_path", a_ParentEvalEng.GetVar("Var.file_path"));
                _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
                _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
            }
            else if(a_scriptManager.ScriptExists(_script_name))
            {
                _AdtEvalEng.SetVar("Var.file_path", a_ParentEvalEng.GetVar("Var.file_path"));
                // Here the full path is rebuilt from the parent's directory, e.g. parent "C:\s\"
                // and script "lib\x.adt" give "C:\s\x.adt".
                _AdtEvalEng.SetVar("Var.full_file_path", a_ParentEvalEng.GetVar("Var.file_path") + Path.GetFileName(_script_name));
                _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
            }
            else 
            {
                // The managers do not know the script, so the disk is tried last. If the file is
                // found, later reads must go through a disk-backed manager, and the current
                // manager is replaced unless it already is one.
                if (GFileUtils.IsValidPathCharacters(_script_name) && File.Exists(_script_name))
                {
                    _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
                    _AdtEvalEng.SetVar("Var.file_path", Path.GetDirectoryName(_script_name) + "\\");
                    _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));

                    if (_AdtScriptSourceManager.GetType() != typeof(GAdtScriptSourceManagerDisk))
                    {
                        _AdtScriptSourceManager = new GAdtScriptSourceManagerDisk(_script_name);
                    }
                }
                else
                {
                    // Construction stops here when neither the source manager nor the file system
                    // can supply the script.
                    throw new GAdtInvalidScriptException(21370035, 21300097, null, _script_name);
                }
            }

            
            //musí jít přes reader - protože UTF-8 souboriky maji na začátku BOM, který musí být odstraněn, než se předá do jednotlivých příkazu.
            if (_AdtScriptReader.encoding.IsSingleByte)
            {
                // Any single-byte encoding is published under the fixed label "ASCII", whatever
                // its real code page.
                _AdtEvalEng.SetVar("Var.file_is_unicode", "false");
                _AdtEvalEng.SetVar("Var.file_encoding", "ASCII");    
            }
            else
            {
                _AdtEvalEng.SetVar("Var.file_is_unicode", "true");
                // Multi-byte encodings are published under their BodyName, upper-cased and without
                // hyphens, e.g. "utf-8" becomes "UTF8" and "utf-16" becomes "UTF16".
                _AdtEvalEng.SetVar("Var.file_encoding", _AdtScriptReader.encoding.BodyName.ToUpper().Replace("-", ""));
            }

            // Runs last, after the evaluation engine and every script variable are in place.
            _initRegex();
        }

        /// <summary>
        /// Načtení dalšího Adt příkazu, přípradně textu, který tvoří blokový Adt příkaz.
        /// 
        /// POZOR - v této metodě se implicitně nezavírá Stream, protože string reader for example - bude opakovaně volan z editoru.
        /// </summary>
        public GAdtCommand ReadNextCommand()
        {
            GAdtCommand v_prikaz = null;

            try
            {
                // While the flag is set, each call returns exactly one physical line as a
                // comment-type command. Otherwise ReadNextCommand_internal decides how much text
                // forms the next command.
                if (_is_find_end_block)
                {
                    v_prikaz = ReadNextAdtCommand_internal();
                }
                else
                {
                    v_prikaz = ReadNextCommand_internal();
                }
            }
            catch (GAdtInvalidSyntaxException ex)
            {

                // The report relies on the exception carrying the failing command. Its name, line
                // range and original text are all read from it.
                GAdtCommand v_chybny_prikaz = ex.AdtCommand;
                StringBuilder v_sb = new StringBuilder();
                v_sb.AppendLine("CHYBA ve scriptu: " + v_chybny_prikaz.script_name);
                v_sb.AppendLine("CHYBA na řádku od: " + v_chybny_prikaz.from_line.ToString());
                v_sb.AppendLine("CHYBA na řádku do: " + v_chybny_prikaz.to_line.ToString());
                //<<2014-07-18 GHIB#8388 více informací o chybě ve výstupu
                v_sb.AppendLine("CHYBA číslo: " + ex.AdtErrNumber.ToString());
                // The old error text must be read here, before the line further down overwrites
                // AdtErrText with this whole report.
                v_sb.AppendLine("CHYBA text: " + ex.AdtErrText);

                v_sb.AppendLine("CHYBA: " + ex.Message);
                v_sb.AppendLine("CHYBA u příkazu: " + v_chybny_prikaz.command_text_orig);
                // The failing command is logged with the error flag set, and the exception itself
                // is logged after it.
                _AdtEvalEng.LogAdtCommand(v_chybny_prikaz, true);
                _AdtEvalEng.LogAdtError(ex);

                v_chybny_prikaz.command_text_sql = v_chybny_prikaz.command_log_text; //<2010-11-02 Ticket:#528 - přenos u zakódovaného textu do scriptu

                // From here on, whoever catches the rethrown exception sees the full multi-line
                // report as AdtErrText.
                ex.AdtErrText = v_sb.ToString(); //<2010-09-12 Ticket:#523 - výsledný text chyby více okomentovat u tvrdé chyby.

                _AdtEvalEng.Print_Ln(v_sb.ToString());
                //>>2016-09-29 GTiket:#9277 zpřesnění množství výpisu ve výpisu zde se použije max 500 znaků z celé zprávy.
                String v_error_message = v_sb.ToString();
                // Only the GUI message is cut to 500 characters. The printed output and AdtErrText
                // keep the full report.
                v_error_message = GStrFce.Left(v_error_message, 500);

                //>>2015-08-18 GHIB:#9179 - přenos chyby na command
                v_chybny_prikaz.Error = ex;

                // The dialog is raised only for a GUI engine with a display handler attached. In
                // every case the exception still propagates.
                if (is_gui && OnDisplayRequred != null)
                {
                    DisplayRequred(new GAdtDisplayRequest(GRequrementEnum.INFO,
                                                          "Tvrdá chyba při vykonání scriptu - nelze pokračovat",
                                                          v_error_message,
                                                          v_chybny_prikaz));
                }

                // A bare throw rethrows the same exception object with its stack trace, now
                // carrying the new AdtErrText and linked to the command through its Error
                // property.
                throw;
            }

            return v_prikaz;
        }


        public GAdtCommand ReadNextAdtCommand_internal()
        {
            // Reads exactly one physical line in three phases: skip leading blanks, collect the
            // first token up to a space, tab, ';' or line end, then collect the rest of the line.
            GAdtCommand v_prikaz = null;

            bool v_je_novy_radek = false;
            StringBuilder v_prikaz_sb = new StringBuilder();

            //Načtení prvního komentáře - tj. vše až do mezery/Tab s mezerou/konec řádku

            char v_znak;
            String v_adt_command = "";
            String v_command_type = "";
            bool v_je_znak = false;
            // Byte offsets are not tracked by this reader. Both are passed to the returned command
            // as 0.
            long from_byte = 0;
            long to_byte = 0;
            // The start positions are taken before any character is consumed, so the command span
            // includes the leading blanks.
            int from_char_num = _AdtScriptReader.akt_char_num;
            int from_line = _AdtScriptReader.akt_line_num;
            int from_line_char_num = _AdtScriptReader.akt_line_char_num;


            #region nacteni prvniho nezapornyho znaku
            //načtení prvního NEBÍLÉHO znaku
            do
            {
                v_znak = _AdtScriptReader.Read();
                // A line break ends phase one, so a blank line produces an empty token and, below,
                // an empty COMMENT command.
                if (v_znak == '\n' || v_znak == '\r')
                {
                    v_je_novy_radek = true;
                    // Peek is compared with 13 and 10 (CR and LF), and the whole run is consumed.
                    // "\r\n" therefore counts as one break, and blank lines that follow directly
                    // are swallowed with it.
                    while (_AdtScriptReader.Peek() == 13 || _AdtScriptReader.Peek() == 10)
                    {
                        _AdtScriptReader.Read();
                    }
                    
                }
                else if (v_znak != ' ' && v_znak != '\t')
                {
                    v_prikaz_sb.Append(v_znak);
                    v_je_znak = true;
                }
            } while (!(_AdtScriptReader.EndOfStream || v_je_znak || v_je_novy_radek));
            #endregion

            // Phase two runs only when phase one found a visible character and the line and stream
            // go on.
            if (!_AdtScriptReader.EndOfStream && !v_je_novy_radek)
            {
                #region nacteni prvniho bileho znaku za nezapornym znakem nebo koncem radku
                bool v_je_bily_znak = false;
                do
                {
                    v_znak = _AdtScriptReader.Read();
                    // A ';' ends the token just as a blank does, so "--##IF;x" yields the token
                    // "--##IF".
                    if (v_znak == ' ' || v_znak == '\t' || v_znak == ';')
                    {
                        v_je_bily_znak = true;
                    }
                    else if (v_znak == '\n' || v_znak == '\r')
                    {
                        v_je_novy_radek = true;
                        while (_AdtScriptReader.Peek() == 13 || _AdtScriptReader.Peek() == 10)
                        {
                            _AdtScriptReader.Read();
                        }
                    }
                    else
                    {
                        v_prikaz_sb.Append(v_znak);
                    }
                } while (!(_AdtScriptReader.EndOfStream || v_je_bily_znak || v_je_novy_radek));
                #endregion
            }


            // The token is captured before its delimiter is appended, so it never contains the
            // space, tab or ';' that ended it.
            v_adt_command = v_prikaz_sb.ToString();

            // When the loop ended on a line break, v_znak is that character, so it can land in the
            // text. The Trim below removes any such whitespace. A visible character that ended the
            // stream is already in the text.
            if (char.IsWhiteSpace(v_znak) || v_znak == ';')
            {
                v_prikaz_sb.Append(v_znak);
            }

            #region nacteni zbytku textu radku
            // Phase three appends the rest of the line as is, including further ';' and blanks,
            // and stops at the line break or the end of the stream.
            if (!_AdtScriptReader.EndOfStream && !v_je_novy_radek)
            {
                do
                {
                    v_znak = _AdtScriptReader.Read();

                    if (v_znak == '\n' || v_znak == '\r')
                    {
                        v_je_novy_radek = true;
                        while (_AdtScriptReader.Peek() == 13 || _AdtScriptReader.Peek() == 10)
                        {
                            _AdtScriptReader.Read();
                        }
                        // The continue jumps to the loop condition, which ends the loop because
                        // the break flag is set. The break character is never appended.
                        continue;
                    }
                    else
                    {
                        v_prikaz_sb.Append(v_znak);
                    }

                } while (!(_AdtScriptReader.EndOfStream || v_je_novy_radek));
            }
            #endregion

            String V_adt_text = v_prikaz_sb.ToString();
            // The classification depends only on the first token. The rest of the line does not
            // affect the type.
            bool radek_komentare = v_adt_command.StartsWith("--");

            if (radek_komentare)
            {
                // Matching is exact but case-insensitive: "--##if" is accepted, "--##IFX" is not.
                // The bare "--##" maps to FUNCTION, "--##SET" shares the LET type with "--##LET",
                // and "--##DO_WHILE" and "--##END_LOOP" map to WHILE and ENDLOOP. A "--" token
                // that matches no directive, such as in "-- note", leaves the type empty.
                if (v_adt_command.Equals("--##", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "FUNCTION";
                }
                else if (v_adt_command.Equals("--##LET", StringComparison.InvariantCultureIgnoreCase) || v_adt_command.Equals("--##SET", StringComparison.InvariantCultureIgnoreCase) )
                {
                    v_command_type = "LET";
                }
                else if (v_adt_command.Equals("--##DEFINE", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "DEFINE";
                }
                else if (v_adt_command.Equals("--##IF", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "IF";
                }
                else if (v_adt_command.Equals("--##DO_WHILE", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "WHILE";
                }
                else if (v_adt_command.Equals("--##ENDIF", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ENDIF";
                }
                else if (v_adt_command.Equals("--##ELSEIF", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ELSEIF";
                }
                else if (v_adt_command.Equals("--##ELSE", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ELSE";
                }
                else if (v_adt_command.Equals("--##TRY", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "TRY";
                }
                else if (v_adt_command.Equals("--##CATCH", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "CATCH";
                }
                else if (v_adt_command.Equals("--##FINALLY", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "FINALLY";
                }
                else if (v_adt_command.Equals("--##ENDTRY", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ENDTRY";
                }
                
                else if (v_adt_command.Equals("--##END_LOOP", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ENDLOOP";
                }
                else if (v_adt_command.Equals("--##EXIT", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "EXIT";
                }
                else if (v_adt_command.Equals("--##CONTINUE", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "CONTINUE";
                }
                else if (v_adt_command.Equals("--##KONEC", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "KONEC";
                }
                else if (v_adt_command.Equals("--##HALT", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "HALT";
                }
                else if (v_adt_command.Equals("--##STOP", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "STOP";
                }
                else if (v_adt_command.Equals("--##ZUDPARAM", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ZUDPARAM";
                }
                else if (v_adt_command.Equals("--##COMMIT", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "COMMIT";
                }
                else if (v_adt_command.Equals("--##ROLLBACK", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ROLLBACK";
                }
                else if (v_adt_command.Equals("--##RECONNECT", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "RECONNECT";
                }
                else if (v_adt_command.Equals("--##MACRO", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "MACRO";
                }
                else if (v_adt_command.Equals("--##RETURN", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "RETURN";
                }
                else if (v_adt_command.Equals("--##MESSAGEBOX", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "MESSAGEBOX";
                }
                else if (v_adt_command.Equals("--##ERROR", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ERROR";
                }
                else if (v_adt_command.Equals("--##SEPAR", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "SEPAR";
                }
                else if (v_adt_command.Equals("--##MULTITASK", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "MULTITASK";
                } 
                else if (v_adt_command.Equals("--##COMMENT", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "COMMENT";
                }
                else if (v_adt_command.Equals("--##REPEAT", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "REPEAT";
                }
                else if (v_adt_command.Equals("--##IGNORE", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "IGNORE";
                }
                else if (v_adt_command.Equals("--##NEPIS", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "NEPIS";
                }
                else if (v_adt_command.Equals("--##INCLUDE", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "INCLUDE";
                }
                else if (v_adt_command.Equals("--##TRY_INCLUDE", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "TRY_INCLUDE";
                }
                else if (v_adt_command.Equals("--##ON_ERROR", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "ON_ERROR";
                }
                else if (v_adt_command.Equals("--##THROW", StringComparison.InvariantCultureIgnoreCase))
                {
                    v_command_type = "THROW";
                }
                else if (v_adt_command.Equals("--#", StringComparison.InvariantCultureIgnoreCase))
                {
                    //>>2015-05-21 Ticket:#9074 - špatně definovaný direktivni komentář
                    v_prikaz = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.COMMENT, v_command_type, V_adt_text, V_adt_text, this.script_name, this.script_stack, from_byte, to_byte, stream_end_position, from_char_num, _AdtScriptReader.akt_char_num, from_line, _AdtScriptReader.akt_line_num, from_line_char_num, _AdtScriptReader.akt_line_char_num, new Dictionary<string, object>());
                    throw new GAdtInvalidSyntaxException(21370095, 21300195, v_prikaz, V_adt_text);
                }

                // The text still starts with the token, so removing the first two characters and
                // adding "--" back strips only trailing comments. Example: "--##IF a = 1 -- note"
                // becomes "##IF a = 1 -- note", is stripped to "##IF a = 1 ", and after the "--"
                // prefix and the Trim below ends as "--##IF a = 1".
                V_adt_text = "--" + VyhodKomentarRadek(V_adt_text.Substring(2));
            }
            else
            {
                // Any line whose token does not start with "--", such as plain SQL text, is
                // returned without comment stripping, typed as COMMENT.
                v_command_type = "COMMENT";
            }

            V_adt_text = V_adt_text.Trim();
            // The end positions are read after the line break run has been consumed, so they point
            // at the start of the next non-empty line.
            int to_char_num = _AdtScriptReader.akt_char_num;
            int to_line = _AdtScriptReader.akt_line_num;
            int to_line_char_num = _AdtScriptReader.akt_line_char_num;

            v_prikaz = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.COMMENT, v_command_type, V_adt_text, V_adt_text, this.script_name, this.script_stack, from_byte, to_byte, stream_end_position, from_char_num, to_char_num, from_line, to_line, from_line_char_num, to_line_char_num, new Dictionary<string, object>());

            return v_prikaz;
        }

        //2009-08-28 - odstranění komentáře z řádku
        public static String VyhodKomentarRadek(String a_radek)
        {
            // Each call to this overload starts outside any string or block comment, and the state
            // left at the end of the line is discarded.
            Boolean v_je_retezec = false;
            Boolean v_je_komentar = false;
            return VyhodKomentarRadek(a_radek, ref v_je_komentar, ref v_je_retezec);
        }


        public static String VyhodKomentarRadek(String a_radek,ref Boolean v_je_komentar, ref Boolean v_je_retezec)
        {
            StringBuilder v_sb = new StringBuilder("");
            // Holds the quote character that opened the current string, so a "'" inside a "\""
            // string does not close it.
            char v_ukoncovaci_znak = ' ';
            int v_delka = a_radek.Length;

            for (int i = 0; i < v_delka; i++)
            {
                char v_znak = a_radek[i];
                // Lookahead characters past the end are padded with a space, so the tests below
                // need no separate bounds checks.
                char v_znak1 = i + 1 < v_delka ? a_radek[i + 1] : ' ';
                char v_znak2 = i + 2 < v_delka ? a_radek[i + 2] : ' ';
                char v_znak3 = i + 3 < v_delka ? a_radek[i + 3] : ' ';

                if (!v_je_retezec && !v_je_komentar && v_znak == '/' && v_znak1 == '*' && v_znak2 != '+')
                {
                    v_je_komentar = true;
                    i++;
                    continue;
                }
                else if (!v_je_retezec && v_je_komentar && v_znak == '*' && v_znak1 == '/')
                {
                    v_je_komentar = false;
                    i++;
                    continue;
                }


                if (!v_je_komentar)
                {
                    if (!v_je_retezec)
                    {
                        if (v_znak == '\'' || v_znak == '"')
                        {
                            v_je_retezec = true;
                            v_ukoncovaci_znak = v_znak;
                            v_sb.Append(v_znak);
                            continue;
                        }
                    }

                    // A doubled quote inside a string is an escaped quote. Both characters are
                    // copied and the string stays open, e.g. 'it''s' is copied whole.
                    if (v_je_retezec && v_znak == v_ukoncovaci_znak && v_znak1 == v_ukoncovaci_znak)
                    {
                        v_sb.Append(v_znak);
                        v_sb.Append(v_znak);
                        i++;
                        continue;
                    }
                    else if (v_je_retezec && v_znak == v_ukoncovaci_znak)
                    {
                        v_je_retezec = false;
                        v_ukoncovaci_znak = ' ';
                        v_sb.Append(v_znak);
                        continue;
                    }
                    else if (v_je_retezec)
                    {
                        v_sb.Append(v_znak);
                        continue;
                    }

                    // Outside strings, any character other than '-' is copied, so a "--" inside
                    // quotes, as in 'x--y', is never taken as a comment.
                    if (v_znak != '-')
                    {
                        v_sb.Append(v_znak);
                        continue;
                    }
                    // A single '-' as the last character is kept, and the scan ends there.
                    if (i + 1 == v_delka)
                    {
                        v_sb.Append(v_znak);
                        break;
                    }
                    if (v_znak1 != '-')
                    {
                        v_sb.Append(v_znak);
                        continue;
                    }
                    // These three "--" forms are copied and skipped as a unit so that the scan
                    // resumes after them.
                    if (v_znak2 == ';')
                    {
                        v_sb.Append("--;");
                        i += 2;
                        continue;
                    }
                    else if (v_znak2 == '+')
                    {
                        v_sb.Append("--+");
                        i += 2;
                        continue;
                    }
                    else if (v_znak2 == '#' && v_znak3 == '#')
                    {
                        v_sb.Append("--##");
                        i += 3;
                        continue;
                    }
                    break;

                }
            }

            // If the line ends inside a string or block comment, the ref flags stay set for the
            // caller.
            return v_sb.ToString();
        }


        /// <summary>
        /// Accepts only ASCII letters and digits, '_' and '.'. Accented or other non-ASCII letters
        /// return false.
        /// </summary>
        public Boolean IsFirstCharForArgumentName(char znak)
        {
            if (znak >= 'a' && znak <= 'z')
            {
                return true;
            }
            if (znak >= 'A' && znak <= 'Z')
            {
                return true;
            }
            if (znak >= '0' && znak <= '9')
            {
                return true;
            }
            if (znak == '_' || znak == '.')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts ASCII letters and digits plus '-', '.', ':', both quote marks, a space, a tab
        /// and '('.
        /// </summary>
        public Boolean IsCharForBindingValue(char znak)
        {
            if (znak >= 'a' && znak <= 'z')
            {
                return true;
            }
            if (znak >= 'A' && znak <= 'Z')
            {
                return true;
            }
            if (znak >= '0' && znak <= '9')
            {
                return true;
            }
            if (znak == '-' || znak == '.' || znak == ':' || znak == '\'' || znak == '"' || znak == ' ' || znak == '\t' || znak == '(')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts ASCII letters only. A digit, a blank or a non-ASCII letter returns false.
        /// </summary>
        public Boolean IsFirstCharForSqlCommand(char znak)
        {
            if (znak >= 'a' && znak <= 'z')
            {
                return true;
            }
            if (znak >= 'A' && znak <= 'Z')
            {
                return true;
            }
            return false;
        }
    }
}
