/*
 * Runs ADT scripts without a user interface and returns the values of the script's output
 * variables. The script can come from embedded assembly resources, a file on disk or text held in
 * memory. Every Run variant and RunScriptFile follow the same path: build a source manager, open a
 * reader on its main script, wrap both in a GAdtScriptEngine, attach the optional database, store
 * the caller's parameters under the "Var." prefix, run, then copy OutputVariables into a new
 * dictionary. The two IGDbType overloads also convert each output to a typed wrapper chosen by its
 * declared VTYPE. AddComputeField instead evaluates one expression against each row of a list of
 * dictionaries.
 */
using Telvovio.General;
using Telvovio.Support.AdtEvaluationEngine;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace Telvovio.Support.AdtScriptEngine
{
    /// <summary>
    /// Holds only static methods, so nothing is kept between calls; each script run creates and
    /// disposes its own source manager, reader and engine.
    /// </summary>
    public class GAdt
    {

        /// <summary>
        /// retourne list outputs.
        /// </summary>
        public static Dictionary<string, IGDbType> Run(System.Reflection.Assembly a_knihovna, string a_namespace, string a_folder, string a_script, GDatabase a_database, Dictionary<string, IGDbType> a_params, object a_dataContext = null)
        {
            // Filled only after the script has finished, so if any output fails to convert, the
            // exception leaves this method and none of the outputs reach the caller.
            Dictionary<string, IGDbType> o_output = new Dictionary<string, IGDbType>();
            // The nested using blocks dispose the engine first, then the reader, then the source
            // manager, which is the reverse of the order they are created in.
            using (GAdtScriptSourceManagerResource source_manager = new GAdtScriptSourceManagerResource(a_knihovna, a_namespace, a_folder, a_script)) {
                using (IGAdtScriptReader script_reader = source_manager.MakeAdtScriptReader(source_manager.MainFileScriptName)) {
                    // The token source is local and never handed out, so nothing outside this
                    // method can cancel the run; the script runs until it ends or throws.
                    CancellationTokenSource cancellation_token_source = new CancellationTokenSource();
                    CancellationToken token = cancellation_token_source.Token;
                    using (GAdtScriptEngine script_engine = new GAdtScriptEngine(source_manager, script_reader, token)) {
                        // Like the database, parameters and data context below, this is set before
                        // script_engine.Run, so the script sees it from its first statement.
                        script_engine.is_gui = false;
                        // A null database is simply not assigned, so the engine keeps whatever
                        // database setting it already had.
                        if (a_database != null) {
                            script_engine.ExternalDatabase = a_database;
                        }
                        if (a_params != null) {
                            foreach (KeyValuePair<string, IGDbType> kvp in a_params) {
                                // Each parameter becomes the script variable "Var." plus its key
                                // and holds the unwrapped DbValue, so a key "id" becomes the
                                // variable Var.id and holds the inner value, not the IGDbType
                                // wrapper.
                                script_engine.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value.DbValue);
                            }
                        }
                        // Assigned even when null, so a run without a context replaces any context
                        // the engine held before.
                        script_engine.AdtEvalEng.DataContext = a_dataContext;
                        GGdtContextData gdtCD = a_dataContext as GGdtContextData;
                        // Only this overload sets revision variables. They are set only when the
                        // context is a GGdtContextData whose revize is not blank and passes
                        // IsValidRevize. An invalid revize is skipped without an error, because
                        // revizeError is never read, and the three variables are then not defined.
                        if (gdtCD != null && !string.IsNullOrWhiteSpace(gdtCD.revize) && GRevize.IsValidRevize(gdtCD.revize, out string revizeError)) {
                            GRevize revize = new GRevize(gdtCD.revize);
                            // The script receives the GRevize object itself and also its VerzeTxt
                            // and Faze values, each under its own variable.
                            script_engine.AdtEvalEng.SetVar("Var.app_revize", revize);
                            script_engine.AdtEvalEng.SetVar("Var.app_verze", revize.VerzeTxt);
                            script_engine.AdtEvalEng.SetVar("Var.app_faze", revize.Faze);
                        }


                        // Output variables are read only after Run returns, so they reflect the
                        // state at the end of the script.
                        script_engine.Run();
                        foreach (KeyValuePair<string, object> kvp in script_engine.AdtEvalEng.OutputVariables) {
                            // An output that cannot be wrapped as an IGDbType stops the whole
                            // call, and the exception carries the raw value and the script name.
                            if (GDbTypeConverter.TryGetIGDbType(kvp.Value, out IGDbType cast_out, false)) {
                                VTYPE expected_type = script_engine.AdtEvalEng.OutputVariableTypes[kvp.Key];
                                // The declared VTYPE, not the runtime type, picks the wrapper.
                                // Numeric, decimal and boolean types go through Parse on the
                                // DbValue. DATE, DATETIME, BLOB and TABLE use direct casts, which
                                // throw InvalidCastException when the value has a different
                                // runtime type.
                                switch (expected_type) {
                                    // STRING takes ToString of whatever DbValue holds, so a number
                                    // 42 declared as STRING comes back as GString "42".
                                    case VTYPE.STRING: o_output.Add(kvp.Key, new GString(cast_out.DbValue.ToString())); break;
                                    case VTYPE.INT16: o_output.Add(kvp.Key, GInt16.Parse(cast_out.DbValue)); break;
                                    case VTYPE.INT32:
                                    // MONEY falls through to the INT32 branch and comes back as
                                    // GInt32, while MONEY_F below comes back as GDecimal.
                                    case VTYPE.MONEY: o_output.Add(kvp.Key, GInt32.Parse(cast_out.DbValue)); break;
                                    case VTYPE.INT64: o_output.Add(kvp.Key, GInt64.Parse(cast_out.DbValue)); break;
                                    case VTYPE.DATE: o_output.Add(kvp.Key, new GDate((DateTime)cast_out.DbValue)); break;
                                    case VTYPE.DATETIME: o_output.Add(kvp.Key, new GDateTime((DateTime)cast_out.DbValue)); break;
                                    case VTYPE.MONEY_F: o_output.Add(kvp.Key, GDecimal.Parse(cast_out.DbValue)); break;
                                    case VTYPE.BOOLEAN: o_output.Add(kvp.Key, GBoolean.Parse(cast_out.DbValue)); break;
                                    case VTYPE.BLOB: o_output.Add(kvp.Key, new GBlob((byte[])cast_out.DbValue)); break;
                                    case VTYPE.TABLE: o_output.Add(kvp.Key, new GTable((System.Data.DataTable)cast_out.DbValue)); break;
                                    // Any declared type with no case above throws
                                    // GInvalidCastException, and the exception includes the type
                                    // name.
                                    default: throw new GInvalidCastException(21370071, 21300093, expected_type.ToString());
                                }
                            } else {
                                throw new GInvalidCastException(21370070, 21300092, kvp.Value, a_script);
                            }
                        }
                    }
                }
            }
            // Holds one entry per output variable, keyed by the same name the engine used.
            return o_output;
        }


        /// <summary>
        /// retourne list outputs.
        /// </summary>
        public static Dictionary<string, IGDbType> Run(string a_script_file_name, GDatabase a_database, Dictionary<string, IGDbType> a_params, object a_dataContext = null)
        {
            Dictionary<string, IGDbType> o_output = new Dictionary<string, IGDbType>();
            // Loads the script from a file path, with the same steps as the resource overload
            // above except that no revision variables are set.
            using (GAdtScriptSourceManagerDisk source_manager = new GAdtScriptSourceManagerDisk(a_script_file_name)) {
                using (IGAdtScriptReader script_reader = source_manager.MakeAdtScriptReader(source_manager.MainFileScriptName)) {
                    CancellationTokenSource cancellation_token_source = new CancellationTokenSource();
                    CancellationToken token = cancellation_token_source.Token;
                    using (GAdtScriptEngine script_engine = new GAdtScriptEngine(source_manager, script_reader, token)) {
                        script_engine.is_gui = false;
                        if (a_database != null) {
                            script_engine.ExternalDatabase = a_database;
                        }
                        if (a_params != null) {
                            foreach (KeyValuePair<string, IGDbType> kvp in a_params) {
                                // Unwraps DbValue just as the resource overload does, so scripts
                                // see the same raw values whichever source they are read from.
                                script_engine.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value.DbValue);
                            }
                        }
                        script_engine.AdtEvalEng.DataContext = a_dataContext;

                        script_engine.Run();
                        foreach (KeyValuePair<string, object> kvp in script_engine.AdtEvalEng.OutputVariables) {
                            if (GDbTypeConverter.TryGetIGDbType(kvp.Value, out IGDbType cast_out, false)) {
                                VTYPE expected_type = script_engine.AdtEvalEng.OutputVariableTypes[kvp.Key];
                                // Uses the same type mapping as the resource overload; only the
                                // error codes at the default branch and in the else branch differ.
                                switch (expected_type) {
                                    case VTYPE.STRING: o_output.Add(kvp.Key, new GString(cast_out.DbValue.ToString())); break;
                                    case VTYPE.INT16: o_output.Add(kvp.Key, GInt16.Parse(cast_out.DbValue)); break;
                                    case VTYPE.INT32:
                                    case VTYPE.MONEY: o_output.Add(kvp.Key, GInt32.Parse(cast_out.DbValue)); break;
                                    case VTYPE.INT64: o_output.Add(kvp.Key, GInt64.Parse(cast_out.DbValue)); break;
                                    case VTYPE.DATE: o_output.Add(kvp.Key, new GDate((DateTime)cast_out.DbValue)); break;
                                    case VTYPE.DATETIME: o_output.Add(kvp.Key, new GDateTime((DateTime)cast_out.DbValue)); break;
                                    case VTYPE.MONEY_F: o_output.Add(kvp.Key, GDecimal.Parse(cast_out.DbValue)); break;
                                    case VTYPE.BOOLEAN: o_output.Add(kvp.Key, GBoolean.Parse(cast_out.DbValue)); break;
                                    case VTYPE.BLOB: o_output.Add(kvp.Key, new GBlob((byte[])cast_out.DbValue)); break;
                                    case VTYPE.TABLE: o_output.Add(kvp.Key, new GTable((System.Data.DataTable)cast_out.DbValue)); break;
                                    default: throw new GInvalidCastException(21370059, 21300091, expected_type.ToString());
                                }
                                
                            } else {
                                throw new GInvalidCastException(21370057, 21300090, kvp.Value, a_script_file_name);
                            }
                            
                        }                        
                    }
                }
            }
            
            return o_output;
        }


        /// <summary>
        /// Passes values through untyped in both directions and never sets a DataContext, so the
        /// engine keeps whatever context it already had.
        /// </summary>
        public static Dictionary<string, object> Run(string a_script_file_name, GDatabase a_database, Dictionary<string, object> a_params)
        {
            Dictionary<string, object> o_output = new Dictionary<string, object>();

            using (GAdtScriptSourceManagerDisk source_manager = new GAdtScriptSourceManagerDisk(a_script_file_name)) {
                using (IGAdtScriptReader script_reader = source_manager.MakeAdtScriptReader(source_manager.MainFileScriptName)) {
                    CancellationTokenSource cancellation_token_source = new CancellationTokenSource();
                    CancellationToken token = cancellation_token_source.Token;
                    using (GAdtScriptEngine script_engine = new GAdtScriptEngine(source_manager, script_reader, token)) {
                        script_engine.is_gui = false;
                        if (a_database != null) {
                            script_engine.ExternalDatabase = a_database;
                        }
                        if (a_params != null) {
                            foreach (KeyValuePair<string, object> kvp in a_params) {
                                // Parameter values are stored exactly as given, with no DbValue
                                // unwrapping, so a caller passing IGDbType objects here gives the
                                // script the wrappers themselves.
                                script_engine.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                            }
                        }

                        script_engine.Run();
                        foreach (KeyValuePair<string, object> kvp in script_engine.AdtEvalEng.OutputVariables) {

                            // Output values are copied as the engine holds them, with no VTYPE
                            // lookup or conversion.
                            o_output.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }

            return o_output;
        }




        /// <summary>
        /// Does the same as the three-argument disk Run and also assigns the optional data context
        /// before running.
        /// </summary>
        public static Dictionary<string, object> RunScriptFile(string a_script_file_name, GDatabase a_database, Dictionary<string, object> a_params, object a_dataContext = null)
        {
            Dictionary<string, object> o_output = new Dictionary<string, object>();

            using (GAdtScriptSourceManagerDisk source_manager = new GAdtScriptSourceManagerDisk(a_script_file_name)) {
                using (IGAdtScriptReader script_reader = source_manager.MakeAdtScriptReader(source_manager.MainFileScriptName)) {
                    CancellationTokenSource cancellation_token_source = new CancellationTokenSource();
                    CancellationToken token = cancellation_token_source.Token;
                    using (GAdtScriptEngine script_engine = new GAdtScriptEngine(source_manager, script_reader, token)) {
                        script_engine.is_gui = false;
                        if (a_database != null) {
                            script_engine.ExternalDatabase = a_database;
                        }
                        if (a_params != null) {
                            foreach (KeyValuePair<string, object> kvp in a_params) {
                                script_engine.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                            }
                        }
                        script_engine.AdtEvalEng.DataContext = a_dataContext;

                        script_engine.Run();
                        foreach (KeyValuePair<string, object> kvp in script_engine.AdtEvalEng.OutputVariables) {
                            
                            o_output.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }

            return o_output;
        }


        
        
        /// <param name="a_list">Seznam objektu, ktere maji byt editovany</param>
        /// <param name="a_target_field">nazev sloupce ktery se ma editovat/vloit</param>
        /// <param name="a_vyraz">ADT pozadavek na vypoctene vlastnosti; pokud je uveden, priradi se kazde bunece tabulky vysledek vyrazu</param>
        /// <param name="a_var_list">promnne pouit ve vyrazu</param>
        /// <param name="parameters">Parametry, retec se interpretuje jako literl.</param>
        public static int AddComputeField(List<Dictionary<string, object>> a_list, string a_target_field, string a_vyraz, out List<string> a_var_list, Dictionary<string, object> parameters = null) {
            a_var_list = null;
            GAdtEvaluationEngineOnDictionary evaluation_engine = new GAdtEvaluationEngineOnDictionary();
            Expression expression = null;
            int max_string_length = 0;
            if (parameters != null) {
                foreach (KeyValuePair<string, object> kvp in parameters) {
                    // Parameters are stored under their bare keys, without the "Var." prefix used
                    // by the script Run methods.
                    evaluation_engine.SetVar(kvp.Key, kvp.Value);
                }
            }

            foreach (Dictionary<string, object> line in a_list) {
                // Must be set before Evaluate, because the shared expression reads the current row
                // through the engine.
                evaluation_engine.row_data = line;
                if (expression == null) {
                    // Parsed once, on the first row, after row_data already points at that row;
                    // later rows reuse the result.
                    expression = evaluation_engine.Parse(a_vyraz);
                    // The variable list comes from this single parse, so it describes the
                    // expression and not any one row.
                    a_var_list = expression.GetUserVariableList();
                }

                // For example, results "7", null and "abc" on three rows leave max_string_length
                // at 3, since null results are not measured.
                object retDataObject = expression.Evaluate();
                if (retDataObject != null) {
                    string retDataString = retDataObject.ToString();
                    if (retDataString.Length > max_string_length) {
                        max_string_length = retDataString.Length;
                    }
                }
                // Null results are still written. An existing key is overwritten and a missing key
                // is added, so every row ends up with the field.
                if (line.ContainsKey(a_target_field)) {
                    line[a_target_field] = retDataObject;
                } else {
                    line.Add(a_target_field, retDataObject);
                }
            }

            // Zero when the list is empty or every result is null or an empty string.
            return max_string_length;
        }

        /// <param name="a_list">Seznam objektu, ktere maji byt editovany</param>
        /// <param name="a_target_field">nazev sloupce ktery se ma editovat/vloit</param>
        /// <param name="a_vyraz">ADT pozadavek na vypoctene vlastnosti; pokud je uveden, priradi se kazde bunece tabulky vysledek vyrazu</param>
        /// <param name="parameters">Parametry, retec se interpretuje jako literl.</param>
        public static int AddComputeField(List<Dictionary<string, object>> a_list, string a_target_field, string a_vyraz, Dictionary<string, object> parameters = null) {
            // Same as the overload above, but it does not report which user variables the
            // expression uses.
            GAdtEvaluationEngineOnDictionary evaluation_engine = new GAdtEvaluationEngineOnDictionary();
            Expression expression = null;
            int max_string_length = 0;
            if (parameters != null) {
                foreach (KeyValuePair<string, object> kvp in parameters) {
                    evaluation_engine.SetVar(kvp.Key, kvp.Value);
                }
            }

            foreach (Dictionary<string, object> line in a_list) {
                evaluation_engine.row_data = line;
                if (expression == null) {
                    expression = evaluation_engine.Parse(a_vyraz);
                }

                object retDataObject = expression.Evaluate();
                if (retDataObject != null) {
                    string retDataString = retDataObject.ToString();
                    if(retDataString.Length > max_string_length) {
                        max_string_length = retDataString.Length;
                    }
                }
                if (line.ContainsKey(a_target_field)) {
                    line[a_target_field] = retDataObject;
                } else {
                    line.Add(a_target_field, retDataObject);
                }
            }

            return max_string_length;
        }



        public static Dictionary<string, object> Run(string a_script_text, Dictionary<string, object> a_params, GDatabase a_database = null, object a_dataContext = null)
        {
            // The text becomes the only entry in the memory source, stored under the name
            // "main.adt".
            Dictionary<string, string> dic = new Dictionary<string, string>()
            {
                {"main.adt", a_script_text},
            };

            Dictionary<string, object> o_output = new Dictionary<string, object>();

            // Apart from where the script is read from, the run follows the same untyped path as
            // the disk overloads.
            using (GAdtScriptSourceManagerMemory source_manager = new GAdtScriptSourceManagerMemory(dic)) {
                using (IGAdtScriptReader script_reader = source_manager.MakeAdtScriptReader(source_manager.MainFileScriptName)) {
                    CancellationTokenSource cancellation_token_source = new CancellationTokenSource();
                    CancellationToken token = cancellation_token_source.Token;
                    using (GAdtScriptEngine script_engine = new GAdtScriptEngine(source_manager, script_reader, token)) {
                        script_engine.is_gui = false;
                        if (a_database != null) {
                            script_engine.ExternalDatabase = a_database;
                        }
                        if (a_params != null) {
                            foreach (KeyValuePair<string, object> kvp in a_params) {
                                script_engine.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                            }
                        }
                        // Assigned even when null, as in the other overloads that take a context.
                        script_engine.AdtEvalEng.DataContext = a_dataContext;

                        script_engine.Run();
                        foreach (KeyValuePair<string, object> kvp in script_engine.AdtEvalEng.OutputVariables) {

                            o_output.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }

            return o_output;
        }



        /// <summary>
        /// retourne list outputs.
        /// </summary>
        public static Dictionary<string, object> Run(System.Reflection.Assembly a_knihovna, string a_namespace, string a_folder, string a_script, Dictionary<string, object> a_params, GDatabase a_database = null , object a_dataContext = null)
        {
            Dictionary<string, object> o_output = new Dictionary<string, object>();

            using (GAdtScriptSourceManagerResource source_manager = new GAdtScriptSourceManagerResource(a_knihovna, a_namespace, a_folder, a_script)) {
                using (IGAdtScriptReader script_reader = source_manager.MakeAdtScriptReader(source_manager.MainFileScriptName)) {
                    CancellationTokenSource cancellation_token_source = new CancellationTokenSource();
                    CancellationToken token = cancellation_token_source.Token;
                    using (GAdtScriptEngine script_engine = new GAdtScriptEngine(source_manager, script_reader, token)) {
                        script_engine.is_gui = false;
                        if (a_database != null) {
                            script_engine.ExternalDatabase = a_database;
                        }
                        if (a_params != null) {
                            foreach (KeyValuePair<string, object> kvp in a_params) {
                                // Values are passed through without unwrapping, unlike the typed
                                // resource overload, which stores DbValue.
                                script_engine.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                            }
                        }
                        script_engine.AdtEvalEng.DataContext = a_dataContext;

                        script_engine.Run();
                        foreach (KeyValuePair<string, object> kvp in script_engine.AdtEvalEng.OutputVariables) {

                            // Outputs are copied without the VTYPE lookup, so unsupported types do
                            // not throw here.
                            o_output.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }

            return o_output;
        }

    }
}
