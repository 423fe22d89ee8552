/*
 * Reads one variable's value from a script file, copies a script file to disk, disposes the
 * evaluation engine, and forwards SQL-related script commands. Every wrapper in the SQL region
 * builds a new GAdtSqlEngine around the evaluation engine it is given, passes the command on, and
 * returns that engine's bool result. The two static lock objects belong to the type, so all
 * instances share them.
 */
using Telvovio.General;
using Telvovio.Install.Server;
using Telvovio.Support.AdtEvaluationEngine;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using System;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Xsl;

namespace Telvovio.Support.AdtScriptEngine
{
    /// <summary>
    /// Provede prikazy parseru ADT jazyka (resi referencni a objektovou cast i bloky IF atd,)
    /// </summary>
    public partial class GAdtScriptEngine : IDisposable
    {
        #region private metody pro zpracovavani prikazu ADT jazyka
        private GAdtVarReadFromSqlResponse RunReadFromSql(GAdtVarReadFromSqlRequest a_request)
        {
            // Stays empty when no line matches, so an absent variable comes back as an empty
            // string, not null.
            string prectena_hodnota = "";
            // Builds the line prefix that marks the variable. For example, var_name "abc" becomes
            // "--ABC:". The match below also ignores case.
            string nazev_promenne_v_txt = "--" + a_request.var_name.ToUpper() + ":";
            string l_radek_txt = null;


            // The using block closes the reader even when the loop leaves early through break.
            using (TextReader textReader = this._AdtScriptSourceManager.MakeStreamReader(a_request.file_name))
            {
                // Only the first matching line counts. Later lines with the same prefix are never
                // read.
                while ((l_radek_txt = textReader.ReadLine()) != null)
                {
                    if (l_radek_txt.StartsWith(nazev_promenne_v_txt, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The value is what GStrFce.CutFrom returns for the colon, with
                        // surrounding whitespace trimmed.
                        prectena_hodnota = Telvovio.General.GStrFce.CutFrom(l_radek_txt, ":", false).Trim();
                        break;
                    }
                }
            }

            return new GAdtVarReadFromSqlResponse(prectena_hodnota);
        }



        private GAdtGetFileResponse RunGetFile(GAdtGetFileRequredRequest a_request)
        {
            // The script source manager does the work, and its result is wrapped unchanged in the
            // response.
            return new GAdtGetFileResponse(_AdtScriptSourceManager.ScriptToDisc(a_request.file_name));
        }
        #endregion


        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // The disposedValue flag makes a second Dispose call do nothing.
            if (!disposedValue)
            {
                // The owned evaluation engine is released only on the explicit Dispose path, not
                // when disposing is false.
                if (disposing)
                {
                    if (this._AdtEvalEng != null)
                        _AdtEvalEng.Dispose();
                }
                disposedValue = true;
            }
        }

        // Tento kód přidán pro správnou implementaci za účelem odstranění nespravovaných prostředků.
        public void Dispose()
        {
            // The object has been disposed once this call returns.
            this.Dispose(true);
        }
        #endregion

        #region private wrappers to GAdtSqlEngine
        bool Delej_DbSelect(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // The new GAdtSqlEngine lives only for this call, so any state it holds is not kept
            // between commands.
            return new GAdtSqlEngine(a_AdtEvalEng).Db_Select(a_prikaz);
        }

        bool Delej_List_From_Select(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Db_List_From_Select(a_prikaz);
        }

        bool Delej_SqlCommand(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Delej_SqlCommand(a_prikaz);
        }


        bool Delej_Commit(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Delej_Commit(a_prikaz);
        }

        bool Delej_ReConnect(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Delej_ReConnect(a_prikaz);
        }




        bool Delej_Rollback(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Delej_Rollback(a_prikaz);
        }

        bool Delej_Unload(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Delej_Unload(a_prikaz);
        }

        bool Delej_Load(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Delej_Load(a_prikaz);
        }



        bool Delej_Select(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Delej_Select(a_prikaz);
        }
        #endregion

        /// <summary>
        /// Static, so one lock object is shared across all engine instances.
        /// </summary>
        static object total_command_time_obj_lock = new object();
        public static object thisDisplayRequredLock = new object();

    }
}
