/*
 * Runs script commands read one at a time from this engine's reader and hands each to
 * ExecuteCommand with an evaluation engine. MainRun and the context overload of StepOne publish
 * the revision variables, then call Run or StepOne; on a GAdtException they may run a configured
 * error script, whose first return value true stops the rethrow. Run passes each MULTITASK START
 * block to RunMultiTask, where a producer reads commands into a bounded queue and parallel workers
 * execute them, each with a cloned evaluation engine. RunInclude finds a script by name and runs
 * it in a child engine that gets this engine's callbacks and cancellation token. DoLoad and
 * DoUnLoad move scripts into and out of the source manager's memory and report failures in their
 * response instead of throwing.
 */
namespace Telvovio.Support.AdtScriptEngine
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Telvovio.General;
    using Telvovio.Support.AdtEvaluationEngine;
    using Telvovio.Support.AdtScriptSourceManager;
    using Telvovio.Support.EvaluationEngine;

    public partial class GAdtScriptEngine : IDisposable
    {
        ///<summary>
        ///startování scriptu
        ///</summary>
        ///<return>jestli korektně doběhl nebo byl přežkočen příkaz progrmu (exit atp)</return>
        public bool MainRun(GAdtRunContext adtRunContext)
        {
            // Stays false when the error script handles the exception, so the caller still sees a
            // failed run.
            bool is_ok = false;

            // The context is assigned even when it is null, replacing any earlier one; only the
            // revision variables depend on it being set.
            this._AdtEvalEng.RunContext = adtRunContext;
            if (adtRunContext != null && !string.IsNullOrWhiteSpace(adtRunContext.revize))
            {
                // The Revize, VerzeTxt and Faze values of the GRevize built from the revize text
                // are set as global variables before the first command runs, so a script can read
                // them from its start.
                GRevize v_revize = new GRevize(adtRunContext.revize);
                this._AdtEvalEng.SetGVar("Var.app_revize", v_revize.Revize);
                this._AdtEvalEng.SetGVar("Var.app_verze", v_revize.VerzeTxt);
                this._AdtEvalEng.SetGVar("Var.app_faze", v_revize.Faze);
            }

            try
            {
                // Only GAdtException is caught here; any other exception, including the
                // OperationCanceledException that Run throws on cancellation, propagates
                // untouched.
                is_ok = this.Run();
            }
            catch (GAdtException v_ex)
            {
                // The original exception is rethrown unless an error script explicitly returns
                // true.
                bool v_rethrow = true;
                try
                {
                    // With no error script name configured, the exception is rethrown as is.
                    if (!string.IsNullOrWhiteSpace(this._AdtEvalEng.error_script_name))
                    {
                        // The error details become Var.* parameters that RunInclude sets in the
                        // child engine before the error script starts.
                        Dictionary<string, object> v_dict_param = new Dictionary<string, object>();
                        v_dict_param.Add("Var.error_number", v_ex.AdtErrNumber);
                        v_dict_param.Add("Var.error_text", v_ex.AdtErrText);
                        v_dict_param.Add("Var.error_message", v_ex.Message);
                        v_dict_param.Add("Var.error_long_message", v_ex.LongMessage);
                        v_dict_param.Add("Var.error_script_name", v_ex.AdtCommand?.script_name ?? "");
                        v_dict_param.Add("Var.error_script_stack", v_ex.AdtCommand?.script_stack ?? "");
                        v_dict_param.Add("Var.error_command_text", v_ex.AdtCommand?.command_log_text ?? "");
                        v_dict_param.Add("Var.error_command_text_orig", v_ex.AdtCommand?.command_text_orig ?? "");
                        // The null-conditional covers the ToString call as well, so a missing
                        // command yields an empty string, not "0".
                        v_dict_param.Add("Var.error_from_line", v_ex.AdtCommand?.from_line.ToString() ?? "");
                        v_dict_param.Add("Var.error_from_char", v_ex.AdtCommand?.from_line_char.ToString() ?? "");
                        v_dict_param.Add("Var.error_to_char", v_ex.AdtCommand?.to_line_char.ToString() ?? "");

                        // Plain INCLUDE means the handler's variables are not merged back into
                        // this engine, and a handler script that cannot be found throws instead of
                        // returning an empty response.
                        GAdtIncludeRequest v_IncReq = new GAdtIncludeRequest(
                          this._AdtEvalEng
                          , VTYPEINCLUDE.INCLUDE
                          , this._AdtEvalEng.error_script_name
                          , v_dict_param);

                        GAdtIncludeResponse v_IncResp = this.RunInclude(v_IncReq);
                        // Return values come from Var.out_arg_0 or Var.out_param_0. The pattern
                        // "is true" matches only a boxed bool true, so a string "true" or the
                        // number 1 does not suppress the rethrow.
                        if (v_IncResp.returnValues.Count() > 0)
                        {
                            if (v_IncResp.returnValues[0] is true)
                            {
                                v_rethrow = false;
                            }
                        }
                    }
                }
                catch
                {
                }

                // Any failure inside the error handling, for example a handler script that cannot
                // be found, is swallowed by the empty catch and leaves v_rethrow true, so the
                // original exception surfaces.
                if (v_rethrow)
                {
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
            }

            return is_ok;
        }

        ///<summary>
        ///provedení jednoho příkazu aplikjace vrací false, pokud nastane konec na krok INTO
        ///umožnuje registraci callbaků pro monitoring prubehu programu
        ///</summary>
        public bool StepOne(GAdtRunContext adtRunContext)
        {
            // Same context setup and error-script path as MainRun, but around a single step, so
            // stepping through a script gets the same error handling as a full run.
            bool is_ok = false;

            this._AdtEvalEng.RunContext = adtRunContext;
            if (adtRunContext != null && !string.IsNullOrWhiteSpace(adtRunContext.revize))
            {
                GRevize v_revize = new GRevize(adtRunContext.revize);
                this._AdtEvalEng.SetGVar("Var.app_revize", v_revize.Revize);
                this._AdtEvalEng.SetGVar("Var.app_verze", v_revize.VerzeTxt);
                this._AdtEvalEng.SetGVar("Var.app_faze", v_revize.Faze);
            }

            try
            {
                // False when no command is left or the executed command reported false.
                is_ok = this.StepOne();
            }
            catch (GAdtException v_ex)
            {
                bool v_rethrow = true;
                try
                {
                    if (!string.IsNullOrWhiteSpace(this._AdtEvalEng.error_script_name))
                    {
                        Dictionary<string, object> v_dict_param = new Dictionary<string, object>();
                        v_dict_param.Add("Var.error_number", v_ex.AdtErrNumber);
                        v_dict_param.Add("Var.error_text", v_ex.AdtErrText);
                        v_dict_param.Add("Var.error_message", v_ex.Message);
                        v_dict_param.Add("Var.error_long_message", v_ex.LongMessage);
                        v_dict_param.Add("Var.error_script_name", v_ex.AdtCommand?.script_name ?? "");
                        v_dict_param.Add("Var.error_script_stack", v_ex.AdtCommand?.script_stack ?? "");
                        v_dict_param.Add("Var.error_command_text", v_ex.AdtCommand?.command_log_text ?? "");
                        v_dict_param.Add("Var.error_command_text_orig", v_ex.AdtCommand?.command_text_orig ?? "");
                        v_dict_param.Add("Var.error_from_line", v_ex.AdtCommand?.from_line.ToString() ?? "");
                        v_dict_param.Add("Var.error_from_char", v_ex.AdtCommand?.from_line_char.ToString() ?? "");
                        v_dict_param.Add("Var.error_to_char", v_ex.AdtCommand?.to_line_char.ToString() ?? "");

                        GAdtIncludeRequest v_IncReq = new GAdtIncludeRequest(
                          this._AdtEvalEng
                          , VTYPEINCLUDE.INCLUDE
                          , this._AdtEvalEng.error_script_name
                          , v_dict_param);

                        GAdtIncludeResponse v_IncResp = this.RunInclude(v_IncReq);
                        if (v_IncResp.returnValues.Count() > 0)
                        {
                            if (v_IncResp.returnValues[0] is true)
                            {
                                v_rethrow = false;
                            }
                        }
                    }
                }
                catch
                {
                }

                if (v_rethrow)
                {
                    throw;
                }
            }

            return is_ok;
        }

        ///<summary>
        ///startování scriptu
        ///</summary>
        ///<return>jestli korektně doběhl nebo byl přežkočen příkaz progrmu (exit atp)</return>
        public bool Run()
        {
            // Starts true, so a script with no commands returns true.
            bool v_is_ok = true;
            GAdtCommand v_prikaz = null;

            do
            {
                // RunMultiTask reads from the same reader, so after a multitask block returns,
                // this loop continues with the command after MULTITASK STOP.
                v_prikaz = this.ReadNextCommand();

                if (v_prikaz != null)
                {
                    // A command read after cancellation is not executed; the check below then
                    // throws.
                    if (!this.Cancelation_token.IsCancellationRequested)
                    {
                        // Comments are skipped but never end the run.
                        if (v_prikaz.command_type == "COMMENT")
                        {
                            v_is_ok = true;
                        }
                        else if (v_prikaz.command_type == "MULTITASK" && v_prikaz.command_text.Contains("START", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The START command is logged here and never reaches ExecuteCommand;
                            // RunMultiTask logs the matching STOP line itself.
                            this._AdtEvalEng.LogAdtCommand(v_prikaz, false);
                            // Matches START anywhere in the text, ignoring case, e.g. "multitask
                            // start 4".
                            v_is_ok = this.RunMultiTask(v_prikaz);
                        }
                        else
                        {
                            v_is_ok = this.ExecuteCommand(this._AdtEvalEng, v_prikaz);
                        }
                    }
                }

                // Checked on every pass, also when the reader is exhausted, so a cancellation
                // arriving at the end still throws instead of returning.
                if (this.Cancelation_token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(
                        $"Výkon scriptu předčasně ukončen na základě signálu Calcel. {this.script_stack}"
                        , this.Cancelation_token);
                }
            } while ((v_prikaz != null) && v_is_ok);

            // False means a command stopped the run; true means the reader ran out of commands.
            return v_is_ok;
        }

        ///<summary>
        ///celá fronta v multithread 
        ///</summary>
        public bool RunMultiTask(GAdtCommand a_prikaz)
        {
            // počet vlákno-úloh ques_processor
            var v_threadNumber = 16;
            // Captured by the worker lambdas; any worker may set it to false, and none sets it
            // back to true.
            var v_is_ok = true;
            // fronta příkazů na úkoly
            BlockingCollection<GAdtCommand> v_fronta_prikazu = new BlockingCollection<GAdtCommand>(boundedCapacity: 100);

            // source zrušení
            var v_cancel_source = CancellationTokenSource.CreateLinkedTokenSource(this.Cancelation_token);

            // parametr z příkazu
            string v_pocet_procesoru = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "START", false).Trim();
            // A count given after START, e.g. "MULTITASK START 8", sets the worker count to 8;
            // empty or non-numeric text keeps the default 16.
            if (v_pocet_procesoru != "" && GStrFce.IsNumber(v_pocet_procesoru))
            {
                v_threadNumber = int.Parse(v_pocet_procesoru);
            }

            // nastavení na extrémně špatný počet, srovnáním a nastavení na počet processorů
            if ((v_threadNumber < 1) || (v_threadNumber > 32))
            {
                // Out-of-range counts, e.g. 0 or 40, fall back to the processor count; values 1 to
                // 32 are kept.
                v_threadNumber = Environment.ProcessorCount;
            }

            // producent
            Task<int> v_command_get_task = Task.Factory.StartNew<int>(
                (a_fronta) =>
                {
                    // Cleared when MULTITASK STOP is read, which ends the block.
                    bool v_is_producer = true;
                    int v_food_count = 0;


                    BlockingCollection<GAdtCommand> v_fronta_prikazu_p = (BlockingCollection<GAdtCommand>)a_fronta;
                    try
                    {
                        GAdtCommand v_adt_command = null;
                        do
                        {
                            // One producer reads in source order, so commands enter the queue in
                            // script order, but the workers may execute them in any order.
                            v_adt_command = this.ReadNextCommand();

                            // nemmáme konec, fronta se plní
                            if (v_adt_command != null)
                            {
                                if (!this.Cancelation_token.IsCancellationRequested)
                                {
                                    // STOP is not queued; commands after it stay unread in the
                                    // reader for Run to continue with.
                                    if (v_adt_command.command_type == "MULTITASK"
                                        && v_adt_command.command_text.Contains("STOP", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        v_is_producer = false;
                                    }
                                    else
                                    {
                                        // Each queued command carries the engine's own token, not
                                        // the block's linked one.
                                        v_adt_command.cancel_token = this.Cancelation_token;
                                        // Blocks while 100 commands wait in the queue; cancelling
                                        // the linked source, by a failing worker or the outer
                                        // token, ends the wait with OperationCanceledException.
                                        v_fronta_prikazu_p.Add(v_adt_command, v_cancel_source.Token);
                                    }
                                }
                            }

                            // Running out of commands without a STOP also ends the block.
                            if (!v_is_producer || v_adt_command == null)
                            {
                                break;
                            }
                        } while (!this.Cancelation_token.IsCancellationRequested);
                    }
                    catch (OperationCanceledException)
                    {
                        // If Add is cancelled while the queue is full, the producer just stops.
                    }
                    finally
                    {
                        // CompleteAdding must run on every exit path, a failed read included.
                        // Without it, the workers' consuming loops would wait forever; the read
                        // exception then reaches WaitAll.
                        v_fronta_prikazu_p.CompleteAdding();
                    }

                    return v_food_count;
                },
                v_fronta_prikazu,
                this.Cancelation_token);

            // consument
            Task[] v_tasks = new Task[v_threadNumber];
            for (int v_i = 0; v_i < v_threadNumber; v_i++)
            {
                // The index is passed as task state, so each worker gets its own value rather than
                // sharing the loop variable.
                GInt32 v_id = new GInt32(v_i);
                v_tasks[v_i] = Task.Factory.StartNew(
                    (a_task_id) =>
                    {
                        // Worker ids are 1-based: the worker at index 0 gets task_id 1.
                        int v_task_id = (GInt32)a_task_id + 1;
                        bool v_co_is_ok = true;

                        // jeden processor by měl mít vlastní evaluatio ngine
                        GAdtEvaluationEngine v_gAdt_eng = null;
                        try
                        {
                            // Each worker clones the engine so its variables are its own. If
                            // cloning fails, the error is shown and this worker consumes nothing,
                            // while the other workers go on.
                            v_gAdt_eng = this._AdtEvalEng.CloneAdtEvaluationEngine();
                        }
                        catch (Exception ex)
                        {
                            // veer, ohlašovač nevzniknul
                            a_prikaz.Error = ex;
                            this.DisplayRequred(new GAdtDisplayRequest(
                                GRequrementEnum.MessageBoxUserOptionsEnum
                                , "Chyba při vykonání scriptu"
                                , ex.Message, a_prikaz));
                            v_gAdt_eng = null;
                        }

                        if (v_gAdt_eng != null)
                        {
                            v_gAdt_eng.task_id = v_task_id;
                            // Scripts inside the block can read their worker number from
                            // Var.task_id.
                            v_gAdt_eng.SetLVar("Var.task_id", v_task_id);

                            // nekonečná konzumace, skončí na "stop ve frontě"
                            foreach (GAdtCommand v_cmd in v_fronta_prikazu.GetConsumingEnumerable(this.Cancelation_token))
                            {
                                // The consuming loop ends once the producer has called
                                // CompleteAdding and the queue is empty. A cancelled outer token
                                // makes the enumeration throw, and the exception reaches WaitAll;
                                // a cancelled linked source only makes the worker return.
                                if (v_cancel_source.IsCancellationRequested)
                                {
                                    return;
                                }

                                // Stamps the command with the worker that runs it.
                                v_cmd.task_id = v_gAdt_eng.task_id;
                                if (v_cmd.command_type == "COMMENT")
                                {
                                    v_co_is_ok = true;
                                }
                                else
                                {
                                    // Each command runs against this worker's cloned engine, not
                                    // this._AdtEvalEng.
                                    v_co_is_ok = this.ExecuteCommand(v_gAdt_eng, v_cmd);
                                }

                                if (!v_co_is_ok)
                                {
                                    // A command reporting false ends the block: the producer
                                    // and the other workers stop, and the run returns false.
                                    v_is_ok = false;
                                    v_cancel_source.Cancel();
                                    return;
                                }
                            }
                        }
                    },
                    v_id, this.Cancelation_token);
            }

      
            // The producer is waited on with the workers, so a read failure that it raises is also
            // reported.
            List<Task> v_all_task_list = new List<Task>(v_tasks);
            v_all_task_list.Add(v_command_get_task);

            try
            {
                // Failures from any worker or the producer arrive wrapped in one
                // AggregateException.
                Task.WaitAll(v_all_task_list.ToArray());
            }
            catch (AggregateException ex)
            {
                // Marks the block failed and cancels the linked source so that any task still
                // running stops.
                v_is_ok = false;
                v_cancel_source.Cancel();
                if (ex.InnerExceptions.Count == 1)
                {
                    Console.WriteLine($"-- <ERROR> {ex.InnerExceptions[0].Message} {ex.InnerExceptions[0].StackTrace}");
                    // The stack trace is written out first because throwing the inner exception
                    // object again restarts its stack trace.
                    throw ex.InnerExceptions[0];
                }
                else
                {
                    // With several failures each is written to the console, but only the first is
                    // thrown.
                    foreach (Exception v_ex in ex.Flatten().InnerExceptions)
                    {
                        Console.WriteLine($"-- <ERROR> {v_ex.Message} {v_ex.StackTrace}");
                    }

                    throw ex.InnerExceptions[0];
                }
            }
            finally
            {
                // The queue and the linked source are disposed on both the success and the failure
                // path.
                v_fronta_prikazu.Dispose();
                v_fronta_prikazu = null;
                v_cancel_source.Dispose();
            }

            // úkol je hotov
            this._AdtEvalEng.LogAdtCommand("--##MULTITASK STOP;;", true);
            // The STOP line is logged only when no exception occurred, since the throws above skip
            // it.
            return v_is_ok;
        }

        /// <summary>
        /// Resolves the named script through this engine's source manager or from disk, runs it in
        /// a child engine and returns its out values and halt flag.
        /// </summary>
        private GAdtIncludeResponse RunInclude(GAdtIncludeRequest a_request)
        {
            IGAdtScriptSourceManager v_adtScriptSourceManager;
            bool v_ret_vars = false;
            bool v_try = false;
            // INCLUDE_RET merges the child's variables back into the parent; TRY_INCLUDE turns a
            // missing script into an empty response; INCLUDE does neither.
            if (a_request.include_type == VTYPEINCLUDE.INCLUDE_RET)
            {
                v_ret_vars = true;
            }
            else if (a_request.include_type == VTYPEINCLUDE.TRY_INCLUDE)
            {
                v_try = true;
            }

            GAdtIncludeResponse v_adtIncludeResponse = new GAdtIncludeResponse();
            GEvaluationEngine v_parent_eng = a_request.AdtEvaluationEngine_parent;
            // The parent's file variables are saved here because the merge below can overwrite
            // them. Without the variables, script_name "C:\s\a.adt" gives path "C:\s\a.adt", dir
            // "C:\s\" and name "a.adt".
            bool v_original_file_is_unicode = v_parent_eng.GetVar<bool>("Var.file_is_unicode", false);
            string v_original_file_encoding = v_parent_eng.GetVar<string>("Var.file_encoding", "ASCII");
            string v_original_file_path = v_parent_eng.GetVar<string>(
                "Var.full_file_path", v_parent_eng.script_name);
            string v_original_file_dir = v_parent_eng.GetVar<string>(
                "Var.file_path", System.IO.Path.GetDirectoryName(v_parent_eng.script_name) + "\\");
            string v_original_file_name = v_parent_eng.GetVar<string>(
                "Var.file_name", System.IO.Path.GetFileName(v_parent_eng.script_name));

            // When scripts come from the editor, an existing disk file is first loaded into it so
            // that the lookup below finds it.
            if (this._AdtScriptSourceManager.ScriptSource == "editor" && File.Exists(a_request.file_name))
            {
                this._AdtScriptSourceManager.ScriptToEditor(a_request.file_name);
            }

            // The source manager is tried first; a disk file must also have a directory part, so a
            // bare "x.adt" is rejected even if it exists in the working directory.
            if (this._AdtScriptSourceManager.ScriptExists(a_request.file_name))
            {
                v_adtScriptSourceManager = this._AdtScriptSourceManager;
            }
            else if (GFileUtils.IsValidPathCharacters(a_request.file_name)
                     && File.Exists(a_request.file_name)
                     && (Path.GetDirectoryName(a_request.file_name) != string.Empty))
            {
                v_adtScriptSourceManager = new GAdtScriptSourceManagerDisk(a_request.file_name);
            }
            else if (v_try)
            {
                // dostává se jen, pokud příkaz je "try_include"
                // když nelze včítat script, vrací se prázdný return
                v_adtScriptSourceManager = null;
            }
            else
            {
                throw new GAdtInvalidScriptException(
                    21370034
                    , 21300096
                    , null, new string[] { a_request.file_name });
            }

            // Null only for a TRY_INCLUDE whose script was not found, which returns a response
            // with no values.
            if (v_adtScriptSourceManager != null)
            {
                // The reader is disposed once the child script finishes or throws.
                using (IGAdtScriptReader v_adtScriptReader = v_adtScriptSourceManager.MakeAdtScriptReader(a_request.file_name))
                {
                    // The child shares the parent's cancellation token, and the ret-vars flag is
                    // passed to its constructor.
                    GAdtScriptEngine v_script_engine = new GAdtScriptEngine(v_adtScriptSourceManager, v_adtScriptReader, a_request.AdtEvaluationEngine_parent.Cancelation_token, this, a_request.AdtEvaluationEngine_parent, v_ret_vars);

                    //reference na delaguate
                    v_script_engine.OnDisplayRequred = this.OnDisplayRequred;
                    // Shared callbacks let monitoring and display handlers see the commands of the
                    // included script too.
                    v_script_engine.BeforCommandExecute = this.BeforCommandExecute;
                    v_script_engine.AfterVarValueChanged = this.AfterVarValueChanged;
                    v_script_engine.AfterCommandExecuted = this.AfterCommandExecuted;
                    v_script_engine.AfterCommandExecutedWithError = this.AfterCommandExecutedWithError;

                    //přenesení parametru do endgine
                    foreach (KeyValuePair<string, object> item in a_request.parametry)
                    {
                        // Parameters are set after construction and before Run, so the script sees
                        // them from its first command.
                        v_script_engine.AdtEvalEng.SetVar(item.Key, item.Value);
                    }

                    //start scriptu                                       
                    v_script_engine.Run();

                    // Run's return value is not used; only the halt state is passed back.
                    if (v_script_engine.IsHalt)
                    {
                        //oznamkování že engine byl ukončen přes Halt
                        v_adtIncludeResponse.IsHalt = true;
                    }

                    if (v_ret_vars)
                    {
                        // After the child's variables are merged back, the five saved file
                        // variables are restored so the parent keeps its own file context.
                        v_parent_eng.ReturnFromMacro(v_script_engine.AdtEvalEng);
                        v_parent_eng.SetVar("Var.full_file_path", v_original_file_path);
                        v_parent_eng.SetVar("Var.file_path", v_original_file_dir);
                        v_parent_eng.SetVar("Var.file_name", v_original_file_name);
                        v_parent_eng.SetVar("Var.file_is_unicode", v_original_file_is_unicode);
                        v_parent_eng.SetVar("Var.file_encoding", v_original_file_encoding);
                    }

                    //přidání proměných RET do navrátových hodnot
                    for (int i = 0; i < 1000; i++)
                    {
                        // Collects consecutive indexes from 0, taking out_arg before out_param for
                        // each index and stopping at the first gap. Example: out_arg_0,
                        // out_param_1 and out_arg_3 give two values, because index 2 is missing.
                        string v_varname = "Var.out_arg_" + i.ToString();
                        string v_varname2 = "Var.out_param_" + i.ToString();
                        if (v_script_engine.AdtEvalEng.Variables.ContainsKey(v_varname))
                        {
                            v_adtIncludeResponse.returnValues.Add(v_script_engine.AdtEvalEng.Variables[v_varname]);
                        }
                        else if (v_script_engine.AdtEvalEng.Variables.ContainsKey(v_varname2))
                        {
                            v_adtIncludeResponse.returnValues.Add(v_script_engine.AdtEvalEng.Variables[v_varname2]);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            // Returns a response with no values and IsHalt unset when no script was run.
            return v_adtIncludeResponse;
        }

        ///<summary>
        /// load do editor
        ///</summary>
        private GAdtLoadScriptResponse DoLoad(GAdtLoadScriptRequest a_request)
        {
            // Any exception becomes a false response carrying its message, so the caller gets a
            // result instead of an exception.
            GAdtLoadScriptResponse v_response;
            try
            {
                bool v_is_ok;
                // Empty or whitespace script text means the script is loaded from file_name;
                // otherwise the given text is loaded under script_name.
                if (string.IsNullOrWhiteSpace(a_request.script_text))
                {
                    v_is_ok = this._AdtScriptSourceManager.ScriptToMem(a_request.script_name, a_request.file_name);
                }
                else
                {
                    v_is_ok = this._AdtScriptSourceManager.ScriptTextToMem(a_request.script_name, a_request.script_text);
                }

                v_response = new GAdtLoadScriptResponse(v_is_ok, "");
            }
            catch (Exception aEx)
            {
                v_response = new GAdtLoadScriptResponse(false, aEx.Message);
            }

            return v_response;
        }

        ///<summary>
        ///z z editor do disk
        ///</summary>
        private GAdtUnLoadScriptResponse DoUnLoad(GAdtUnLoadScriptRequest a_request)
        {
            // Failures are reported the same way as in DoLoad, as a false response with the
            // exception message.
            GAdtUnLoadScriptResponse v_response;
            try
            {
                var v_is_ok = this._AdtScriptSourceManager.ScriptFromMem(a_request.script_name);
                v_response = new GAdtUnLoadScriptResponse(v_is_ok, "");
            }
            catch (Exception aEx)
            {
                v_response = new GAdtUnLoadScriptResponse(false, aEx.Message);
            }

            return v_response;
        }

        /// <summary>
        ///provedení jednoho příkazu aplikjace vrací false, pokud nastane konec na krok INTO
        ///umožnuje registraci callbaků pro monitoring prubehu programu
        /// </summary>
        public bool StepOne()
        {
            // Unlike Run, there is no cancellation check here and no special case for COMMENT or
            // MULTITASK: every command goes to ExecuteCommand, and an exhausted reader returns
            // false.
            var v_is_ok = false;
            GAdtCommand v_cmd = null;

            v_cmd = this.ReadNextCommand();
            if (v_cmd != null)
            {
                v_is_ok = this.ExecuteCommand(this._AdtEvalEng, v_cmd);
            }

            return v_is_ok;
        }
    }
}
