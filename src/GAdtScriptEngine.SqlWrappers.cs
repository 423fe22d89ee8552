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
        /// <summary>
        /// Looks up a variable declared in a script file as a line "--NAME:value". The match on the
        /// prefix ignores case, and the first matching line wins. When no line matches, or the file
        /// is empty, the result is an empty string rather than null.
        /// </summary>
        private GAdtVarReadFromSqlResponse RunReadFromSql(GAdtVarReadFromSqlRequest a_request)
        {
            string prectena_hodnota = "";
            // Example: var_name "ver" gives the prefix "--VER:". The line "--ver: 12 " then yields
            // "12", because everything after the first colon is trimmed.
            string nazev_promenne_v_txt = "--" + a_request.var_name.ToUpper() + ":";
            string l_radek_txt = null;


            // The reader is disposed even when the loop exits early through the break.
            using (TextReader textReader = this._AdtScriptSourceManager.MakeStreamReader(a_request.file_name))
            {
                while ((l_radek_txt = textReader.ReadLine()) != null)
                {
                    if (l_radek_txt.StartsWith(nazev_promenne_v_txt, StringComparison.InvariantCultureIgnoreCase))
                    {
                        prectena_hodnota = Telvovio.General.GStrFce.CutFrom(l_radek_txt, ":", false).Trim();
                        break;
                    }
                }
            }

            return new GAdtVarReadFromSqlResponse(prectena_hodnota);
        }



        /// <summary>
        /// Writes the named script to disc and returns the value ScriptToDisc reports.
        /// </summary>
        private GAdtGetFileResponse RunGetFile(GAdtGetFileRequredRequest a_request)
        {
            return new GAdtGetFileResponse(_AdtScriptSourceManager.ScriptToDisc(a_request.file_name));
        }
        #endregion


        #region IDisposable Support

        /// <summary>
        /// Standard dispose pattern. The disposedValue flag makes repeated calls a no-op, and the
        /// evaluation engine is released only on an explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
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
            this.Dispose(true);
        }
        #endregion

        #region private wrappers to GAdtSqlEngine
        bool Delej_DbSelect(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Db_Select(a_prikaz);
        }

        bool Delej_List_From_Select(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            return new GAdtSqlEngine(a_AdtEvalEng).Db_List_From_Select(a_prikaz);
        }

        /// <summary>
        /// Unlike the other wrappers, this one has a try block. Both catch blocks rethrow
        /// unchanged, so GAdtException and every other exception reach the caller with their
        /// original stack.
        /// </summary>
        bool Delej_SqlCommand(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // This value is returned only if the command call completes; any exception bypasses
            // it.
            bool vysledek = true;//podl odpovedi cline komponenty
            GAdtSqlEngine sqlEnignee = new GAdtSqlEngine(a_AdtEvalEng);
            try
            {
                vysledek = sqlEnignee.Delej_SqlCommand(a_prikaz);
            }
            catch (GAdtException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            return vysledek;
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
        /// Static lock objects, so they are shared by every engine instance in the process.
        /// </summary>
        static object total_command_time_obj_lock = new object();
        public static object thisDisplayRequredLock = new object();

    }





    //---------------------------------------------------------------------
    #region class GGdeladlHelper
    //---------------------------------------------------------------------

    public class GGdeladlHelper
    {
        //---------------------------------------------------------------------
        public static void Save( Telvovio.Support.Database.GDatabase database, Telvovio.GdtSupport.Interface.GDbInfoDto dbInfo, string adlName, byte[] obsahAdl)
        {
            // With no dbInfo the row is stored under a fixed placeholder guid, while run_id and
            // lic stay null.
            string db_guid = dbInfo?.db_guid ?? "xxxxxxxxxxxx";
            int? run_id = dbInfo?.run_id;
            string lic = dbInfo?.lic;

            string subCguid = null;

            string var_subCommanGuidTxt = null;
            // The third underscore-separated part of adlName is taken as the sub-command id. It is
            // used directly only when it is exactly 12 characters and starts with "GDEV";
            // otherwise it is resolved by name below.
            var array = adlName.Split('_');
            if (array.Length > 2)
            {
                var_subCommanGuidTxt = array[2];
                if (var_subCommanGuidTxt.Length == 12 && var_subCommanGuidTxt.StartsWith("GDEV")) //NOTE muze byt i jineho vzoru? je to az prilis specificke
                {
                    subCguid = var_subCommanGuidTxt;
                }
            }


            int? count;
         //NOTE#2 spglobalni transakce v confu co tohle vyuziva. Nepocitam na ni, proto nejdriv SELECT COUNT..

                if (string.IsNullOrWhiteSpace(subCguid) && !string.IsNullOrWhiteSpace(var_subCommanGuidTxt))
                {
                    var name_txt = new GDbTypeList { var_subCommanGuidTxt };
                    count = database.SQL.SelectCount("SELECT Count(*) FROM vas.ginsgdt WHERE nazev = ? ", name_txt.ToArray());
                    if (1 == count)
                    {
                        var ixs_gdt_txt = new GString();
                        database.SQL.SelectImmediate("SELECT ixs_gdt FROM vas.ginsgdt WHERE nazev = ? ", name_txt.ToArray(), ixs_gdt_txt);
                        subCguid = ixs_gdt_txt;
                    }
                }
           

            // An existing log row for the same run_id overrides the guid found from the name,
            // again only on a unique match.
            if (!string.IsNullOrWhiteSpace(subCguid) && run_id.HasValue)
            {

                count = database.DbSelectCount(21370130, "SELECT Count(*) FROM vas.ginlgde WHERE run_id = :run_id", new { run_id });
                if (1 == count)
                {
                    subCguid = database.DbSelectString(21370131, "SELECT ixs_gdt FROM vas.ginlgde WHERE run_id = :run_id", new { run_id });
                }
            }
            int? delka_archivace_v_dnech = null;
            int? typ = null;

            GString popis_operace_txt = new GString("");
            // Type, retention days and the operation code all come from the sub-command
            // definition. Columns that are empty leave the values null.
            if (!string.IsNullOrWhiteSpace(subCguid))
            {
                    var guidList = new GDbTypeList { subCguid };

                    GInt32 typ_temp = new GInt32();
                    GInt32 dnu_exs_adl_temp = new GInt32();
                    database.SQL.SelectImmediate("SELECT typ_gdt, dnu_exs_adl, orj FROM vas.ginsgdt WHERE ixs_gdt = ? ", guidList.ToArray(), typ_temp, dnu_exs_adl_temp, popis_operace_txt);
                    if (typ_temp.HasValue())
                        typ = typ_temp;
                    if (dnu_exs_adl_temp.HasValue())
                        delka_archivace_v_dnech = dnu_exs_adl_temp;
            }

                    // When the definition has no retention, the per-type default in vas.ginctyg is
                    // used next.
                    if (!delka_archivace_v_dnech.HasValue && typ.HasValue)
                    {
                    GDbTypeList valIn = new GDbTypeList() { typ };
                    GInt32 dnu_next_temp = new GInt32();
                    database.SQL.SelectImmediate("SELECT dnu_exs_adl FROM vas.ginctyg WHERE typ_gdt = ? ", valIn.ToArray(), dnu_next_temp);
                    
                        if (dnu_next_temp.HasValue())
                            delka_archivace_v_dnech = dnu_next_temp;
                    }

                    // The last fallback is a hard-coded retention per type. When no type is known
                    // at all, the expiry stays null.
                    if (!delka_archivace_v_dnech.HasValue && typ.HasValue)
                    {
                    
                    switch (typ.Value)
                    {
                        case 50:
                            //Pro Monitor to je disable a pokud by tam omylem je, tak at to brzy zmizi
                            delka_archivace_v_dnech = 14;
                            break;
                        case 10:
                            //Pro Telvovio Control vyssi cislo, protoze to

                            //od 101406 je delka vetsi
                            delka_archivace_v_dnech = 1000;

                            //jsou automaticky generovane, nejen chybove typy
                            break;
                        default:
                            //Pro automaticky chybovy adl defaultni hodnota
                            delka_archivace_v_dnech = 150; // UPD jiz mame kontrolovane data o pet mesicu dele..
                            break;
                    }
                    }
                

                DateTime? dat_exs = null;
                if (delka_archivace_v_dnech.HasValue)
                {

                    // The expiry is local time now plus the retention days. For example, 150 days
                    // from 1 March gives 29 July.
                    DateTime expiration_date = DateTime.Now.AddDays(delka_archivace_v_dnech.Value);
                    dat_exs = expiration_date;
                }




                GString email = new GString("");
                // The contact e-mail is the highest mail value among the functions with this
                // operation code. max() returns at most one row even when several match.
                if (popis_operace_txt.HasValue())
                {
                   
                        var fcList = new GDbTypeList() { popis_operace_txt };
                        database.SQL.SelectImmediate("SELECT max(mail) FROM vas.ginsfun WHERE fc = ? ", fcList.ToArray(), email);
                
                }

                // An empty string is stored instead of a missing value.
                if (!email.HasValue())
                    email = new GString("");
            


            
                var adlName_temp = new GDbTypeList() { adlName }; // floowing Count(*) does not work with value amended for case
                count = database.SQL.SelectCount("SELECT Count(*) FROM vas.gdeladl WHERE adl = ? ", adlName_temp.ToArray());
                // Inserts only when the adl name is new. An existing row keeps its start date,
                // guid and expiry.
                if (0 == count)
                {
                    var holder2 = new GDbTypeList() { db_guid, adlName, subCguid, run_id, dat_exs, lic, email };
                    database.SQL.Execute(
                      $@"INSERT INTO vas.gdeladl ( db_guid, adl, dat_start, ixs_gdt, run_id, dat_exs, lic, mail_response ) 
                                                    VALUES ( ?, ?, {database.DBConst.Sysdate}, ?, ?, ?, ?, ? )"
                                                    , holder2.ToArray());


                }

                // pro kazdy pripad
                if (obsahAdl != null)
                    database.SQL.UpdateBlob("UPDATE vas.gdeladl SET kopie = ? WHERE adl = ?", obsahAdl, adlName_temp.ToArray());

            // Nothing is committed here until the count, the insert and the blob update have all
            // run.
            database.Commit();
        }

    } // end class GGdeladlHelper

    #endregion
    //---------------------------------------------------------------------

    public class GGinlgdvHelper
    {
        //---------------------------------------------------------------------
        public static void Save(Telvovio.Support.Database.GDatabase database, Telvovio.GdtSupport.Interface.GDbInfoDto dbInfo, Telvovio.GdtSupport.Client.GdtExtSupportService.GGinlgdvDto ginlgdvDto)
        {
            var holder = new GDbTypeList() { ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start };


            // The parent vas.ginlgdt row is created on first use with no stop date and the result
            // 'x'.
            if (0 == database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdt WHERE ixs_gdt = ? AND dat_start = ? ", holder.ToArray()))
            {
                var holder2 = new GDbTypeList() { ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start, ginlgdvDto.verze };
                const string sql = @"INSERT INTO vas.ginlgdt ( ixs_gdt, dat_start, dat_stop, vysledek_txt, verze ) 
                                    VALUES ( ?, ?, null, 'x', ? ) ";
                database.SQL.Execute(sql, holder2.ToArray());
            }


            var holder3 = new GDbTypeList() { dbInfo.db_guid, ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start };

            int count = database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdv WHERE db_guid = ? AND ixs_gdt = ? AND dat_start = ? ", holder3.ToArray());
            // The match on guid, ixs_gdt and start takes priority. A unique run_id match is the
            // fallback, and otherwise a new response row is inserted.
            if (1 == count)
            {
                var holder4 = new GDbTypeList() { dbInfo.pc_name, dbInfo.user_name, ginlgdvDto.resp_stat, ginlgdvDto.popis, new GBlob(ginlgdvDto.popis_rtf), dbInfo.db_guid, ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start };
                // update
                database.SQL.Execute(
                  $@"UPDATE vas.ginlgdv 
                                         SET dat_zmena = {database.DBConst.Sysdate},
                                             pc_name = ?,
                                             user_name = ?,
                                             resp_stat = ?,
                                             popis = ?,
                                             popis_rtf = ?
                                       WHERE db_guid = ? AND ixs_gdt = ? AND dat_start = ? "
                                       , holder4.ToArray());
            }
            else if (ginlgdvDto.run_id > 0 && 1 == database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdv WHERE run_id = ? ", new GInt32(ginlgdvDto.run_id)))
            {
                    var holder5 = new GDbTypeList() { dbInfo.pc_name, dbInfo.user_name, ginlgdvDto.resp_stat, ginlgdvDto.popis, new GBlob(ginlgdvDto.popis_rtf), ginlgdvDto.run_id };
                        // update
                        database.SQL.Execute
                            (
                             $@"UPDATE vas.ginlgdv 
                                         SET dat_zmena = {database.DBConst.Sysdate},
                                             pc_name = ?,
                                             user_name = ?,
                                             resp_stat = ?,
                                             popis = ?,
                                             popis_rtf = ?
                                       WHERE run_id = ?", holder5.ToArray()
                            );
            }
            else
            {
                    var holder6 = new GDbTypeList() { ginlgdvDto.resp_id, dbInfo.lic, dbInfo.db_guid
                                                                            , dbInfo.pc_name, dbInfo.user_name, ginlgdvDto.resp_stat
                                                                             , ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start
                                                                             , ginlgdvDto.verze, ginlgdvDto.run_id, ginlgdvDto.popis };
                    const string sql = @"INSERT INTO vas.ginlgdv ( resp_id, dat_zmena, lic, db_guid, pc_name, user_name, resp_stat, ixs_gdt, dat_start, verze, run_id, popis ) 
                                    VALUES ( ?, {0}, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? )";
                    // The insert leaves popis_rtf unset. It is written afterwards as a blob keyed
                    // by resp_id, so resp_id must identify the new row uniquely.
                    database.SQL.Execute(string.Format(sql, database.DBConst.Sysdate), holder6.ToArray());

                    var idTxt = new GDbTypeList() { ginlgdvDto.resp_id };
                    database.SQL.UpdateBlob("UPDATE vas.ginlgdv SET popis_rtf = ? WHERE resp_id = ?", ginlgdvDto.popis_rtf, idTxt.ToArray());
            }

            database.Commit();
        }

        //---------------------------------------------------------------------
        public static void Load(Telvovio.Support.Database.GDatabase database, Telvovio.GdtSupport.Interface.GDbInfoDto dbInfo, Telvovio.GdtSupport.Client.GdtExtSupportService.GGinlgdvDto ginlgdvDto)
        {
        
            var holder = new GDbTypeList() { dbInfo.db_guid , ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start };

            GString ixs_gdt_txt = new GString();
            GInt32 verze = new GInt32();
            GDateTime date_start = new GDateTime();
            GInt32 resp_stat_temp = new GInt32();
            GString resp_id_txt = new GString();
            GBlob popis_rtf = new GBlob();

            //GUI umi restartovat dotaz s jinym respId! proto to tady nechavam
            if (!string.IsNullOrWhiteSpace(ginlgdvDto.resp_id) && 1 == database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdv WHERE resp_id = ? ", new GString(ginlgdvDto.resp_id) )
                )
            {
                var holder2 = new GDbTypeList() {  new GString(ginlgdvDto.resp_id)};
                database.SQL.SelectImmediate("SELECT resp_stat, popis_rtf, ixs_gdt, verze, dat_start FROM vas.ginlgdv WHERE resp_id = ? ", holder2.ToArray(), resp_stat_temp, popis_rtf, ixs_gdt_txt, verze, date_start);
                ginlgdvDto.resp_stat = (int)resp_stat_temp;
                ginlgdvDto.popis_rtf = (byte[])popis_rtf;
                ginlgdvDto.ixs_gdt = ixs_gdt_txt;
                ginlgdvDto.verze = verze;
                ginlgdvDto.dat_start = date_start;
                return;
            }

            int count = database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdv WHERE db_guid = ? AND ixs_gdt = ? AND dat_start = ? ", holder.ToArray());

            // With zero or several matches this falls through to the run_id lookup.
            if (1 == count)
            {
                
                database.SQL.SelectImmediate("SELECT resp_stat, popis_rtf, resp_id, verze FROM vas.ginlgdv WHERE db_guid = ? AND ixs_gdt = ? AND dat_start = ? ", holder.ToArray(), resp_stat_temp, popis_rtf, resp_id_txt, verze);
                ginlgdvDto.resp_stat = (int)resp_stat_temp;
                ginlgdvDto.popis_rtf = (byte[])popis_rtf;
                ginlgdvDto.resp_id = resp_id_txt;
                ginlgdvDto.verze = verze;
                return;
            }

            //ziskani existujici response
            //resp_id proto, ze nevime, jestli jde new nebo update s query (a run_id ne jednoznacne identifikuje odpoved, kromne situace kdy je odeslana uz pri INSERTU. Takze ok operativne)
            if (ginlgdvDto.run_id > 0)
            {
                int count2 = database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdv WHERE run_id = ? ", new GInt32(ginlgdvDto.run_id));
                if (1 == count2)
                {
                    var holder4 = new GDbTypeList() { new GInt32(ginlgdvDto.run_id) };
                    database.SQL.SelectImmediate("SELECT resp_stat, popis_rtf, resp_id, ixs_gdt, verze, dat_start FROM vas.ginlgdv WHERE run_id = ? ", holder4.ToArray(), resp_stat_temp, popis_rtf, resp_id_txt, ixs_gdt_txt, verze, date_start);
                    ginlgdvDto.resp_stat = (int)resp_stat_temp;
                    ginlgdvDto.popis_rtf = (byte[])popis_rtf;
                    ginlgdvDto.resp_id = resp_id_txt;
                    ginlgdvDto.ixs_gdt = ixs_gdt_txt;
                    ginlgdvDto.verze = verze;
                    ginlgdvDto.dat_start = date_start;
                }
            }

        }

    } // end class GGinlgdvHelper
}
