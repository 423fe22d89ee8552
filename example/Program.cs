/*
 * Runs one ADT script from disk as a console program. It opens the source manager on the file
 * named by the first argument, builds a reader for the main script and an engine over both, and
 * can connect to a database profile. It then runs the script and prints the output variables.
 * Display is the engine's callback for requests: it echoes each request to the console and, unless
 * it is informational, reads the answer typed by the user.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telvovio.Support.AdtScriptEngine;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Example
{
    /// <summary>
    /// Spustí script ze souboru: dotnet run --project example -- skript.adt [profil login heslo].
    /// Požadavky scriptu vypíše a odpovědi čte z konzole; na konci vypíše výstupní proměnné.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] a_args)
        {
            // Only two forms are accepted: one argument (the script) or four (script, profile,
            // login, password). Anything else prints the usage line and exits with code 2.
            if (a_args.Length != 1 && a_args.Length != 4)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- script.adt [profile login password]");
                return 2;
            }
            // Nested using blocks dispose innermost first, so the engine is disposed before the
            // reader, and the reader before the source manager.
            using (GAdtScriptSourceManagerDisk l_source = new GAdtScriptSourceManagerDisk(a_args[0]))
            using (IGAdtScriptReader l_reader = l_source.MakeAdtScriptReader(l_source.MainFileScriptName))
            using (GAdtScriptEngine l_engine = new GAdtScriptEngine(l_source, l_reader, CancellationToken.None))
            {
                l_engine.is_gui = true;
                // Display, assigned here, is the callback that receives the requests the engine
                // raises while running.
                l_engine.OnDisplayRequred = Display;
                if (a_args.Length == 4)
                {
                    l_engine.DbConnect(a_args[1], a_args[2], a_args[3]);
                }
                // Var.connected is set before the run so the script can test whether a connection
                // exists; without the four-argument form it reflects the engine's initial
                // database.
                l_engine.AdtEvalEng.SetVar("Var.connected", l_engine.Database.Connected);
                l_engine.MainRun(null);
                foreach (KeyValuePair<string, object> l_var in l_engine.OutputVariables)
                {
                    // Values are formatted with Expression.To_string, the same conversion the
                    // engines use for their own output.
                    Console.WriteLine($"{l_var.Key} = {Expression.To_string(l_var.Value)}");
                }
            }
            return 0;
        }

        /// <summary>
        /// INFO requests are acknowledged with ignoruj without waiting. Any other request reads one
        /// trimmed line and parses it as an enum name with case-sensitive matching. End of input or
        /// an unknown word becomes zastav; for example " ignoruj " parses, while "Ignoruj" falls
        /// back to zastav.
        /// </summary>
        private static GAdtDisplayResponse Display(GAdtDisplayRequest a_request)
        {
            Console.WriteLine($"[{a_request.type}] {a_request.caption}: {a_request.text}");
            if (a_request.type == GRequrementEnum.INFO)
            {
                return new GAdtDisplayResponse(GErrorUserResponseEnum.ignoruj);
            }
            Console.Write($"answer ({string.Join(", ", Enum.GetNames(typeof(GErrorUserResponseEnum)))}): ");
            string l_answer = Console.ReadLine();
            return new GAdtDisplayResponse(Enum.TryParse(l_answer?.Trim(), out GErrorUserResponseEnum l_response) ? l_response : GErrorUserResponseEnum.zastav);
        }
    }
}
