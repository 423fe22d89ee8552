/*
 * Records one item named adlName in vas.gdeladl, together with the task identifier it belongs to
 * and an expiry date. The identifier comes from the third underscore-separated part of the name,
 * from a name lookup in vas.ginsgdt, or from vas.ginlgde by run_id. The task's type, retention
 * days and orj are then read from vas.ginsgdt. When the task has no retention, it falls back to
 * vas.ginctyg and then to fixed day counts, and a mail address is looked up in vas.ginsfun. The
 * row is inserted only when the name is new, the content blob is written whenever content is
 * given, and both are committed at the end.
 */
using System;
using Telvovio.General;

namespace Telvovio.Support.AdtScriptEngine
{
    //---------------------------------------------------------------------
    #region class GGdeladlHelper
    //---------------------------------------------------------------------

    public class GGdeladlHelper
    {
        //---------------------------------------------------------------------
        public static void Save( Telvovio.Support.Database.GDatabase database, Telvovio.GdtSupport.Interface.GDbInfoDto dbInfo, string adlName, byte[] obsahAdl)
        {
            // A null dbInfo leaves run_id and lic null and sets db_guid to the fixed literal, so
            // the insert still has a db_guid value.
            string db_guid = dbInfo?.db_guid ?? "xxxxxxxxxxxx";
            int? run_id = dbInfo?.run_id;
            string lic = dbInfo?.lic;

            string subCguid = null;

            string var_subCommandGuidTxt = null;
            // Example: for "A_B_GDEV00000001" the third part, "GDEV00000001", is twelve characters
            // long and starts with GDEV, so it is used directly. For "A_B_X1" the third part "X1"
            // is instead looked up by name below. A name with fewer than three parts gives no
            // candidate at all.
            var array = adlName.Split('_');
            if (array.Length > 2)
            {
                var_subCommandGuidTxt = array[2];
                if (var_subCommandGuidTxt.Length == 12 && var_subCommandGuidTxt.StartsWith("GDEV")) //NOTE muze byt i jineho vzoru? je to az prilis specificke
                {
                    subCguid = var_subCommandGuidTxt;
                }
            }


            int? count;
         //NOTE#2 spglobalni transakce v confu co tohle vyuziva. Nepocitam na ni, proto nejdriv SELECT COUNT..

                if (string.IsNullOrWhiteSpace(subCguid) && !string.IsNullOrWhiteSpace(var_subCommandGuidTxt))
                {
                    // Only a unique name match is taken; zero or several rows in vas.ginsgdt leave
                    // subCguid null.
                    var name_txt = new GDbTypeList { var_subCommandGuidTxt };
                    count = database.SQL.SelectCount("SELECT Count(*) FROM vas.ginsgdt WHERE nazev = ? ", name_txt.ToArray());
                    if (1 == count)
                    {
                        var ixs_gdt_txt = new GString();
                        database.SQL.SelectImmediate("SELECT ixs_gdt FROM vas.ginsgdt WHERE nazev = ? ", name_txt.ToArray(), ixs_gdt_txt);
                        subCguid = ixs_gdt_txt;
                    }
                }
           

            // This step runs only when an identifier was already found and a run_id is known. If
            // vas.ginlgde has exactly one row for that run_id, that row's ixs_gdt replaces the
            // identifier found from the name.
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
            if (!string.IsNullOrWhiteSpace(subCguid))
            {
                    var guidList = new GDbTypeList { subCguid };

                    GInt32 typ_temp = new GInt32();
                    GInt32 dnu_exs_adl_temp = new GInt32();
                    // Reads the type, the retention days and orj in one query. Columns that come
                    // back as NULL leave their wrappers without a value, so typ and
                    // delka_archivace_v_dnech stay null.
                    database.SQL.SelectImmediate("SELECT typ_gdt, dnu_exs_adl, orj FROM vas.ginsgdt WHERE ixs_gdt = ? ", guidList.ToArray(), typ_temp, dnu_exs_adl_temp, popis_operace_txt);
                    if (typ_temp.HasValue())
                        typ = typ_temp;
                    if (dnu_exs_adl_temp.HasValue())
                        delka_archivace_v_dnech = dnu_exs_adl_temp;
            }

                    // First fallback: the retention configured for the type in vas.ginctyg, used
                    // only when the task itself has none.
                    if (!delka_archivace_v_dnech.HasValue && typ.HasValue)
                    {
                    GDbTypeList valIn = new GDbTypeList() { typ };
                    GInt32 dnu_next_temp = new GInt32();
                    database.SQL.SelectImmediate("SELECT dnu_exs_adl FROM vas.ginctyg WHERE typ_gdt = ? ", valIn.ToArray(), dnu_next_temp);
                    
                        if (dnu_next_temp.HasValue())
                            delka_archivace_v_dnech = dnu_next_temp;
                    }

                    if (!delka_archivace_v_dnech.HasValue && typ.HasValue)
                    {
                    
                    // Last fallback, chosen by type: 50 gives 14 days, 10 gives 1000 days and any
                    // other type 150 days. With no type at all, the retention stays null.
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
                

                // Example: with 14 days, the expiry is the current local time plus 14 days, with
                // the time of day kept. With no retention, dat_exs stays null and becomes an empty
                // wrapper in the insert list, which binds as DBNull.
                DateTime? dat_exs = null;
                if (delka_archivace_v_dnech.HasValue)
                {

                    dat_exs = DateTime.Now.AddDays(delka_archivace_v_dnech.Value);
                }




                GString email = new GString("");
                if (popis_operace_txt.HasValue())
                {
                   
                        // orj is used as the fc key; max(mail) yields a single value even when
                        // several rows match.
                        var fcList = new GDbTypeList() { popis_operace_txt };
                        database.SQL.SelectImmediate("SELECT max(mail) FROM vas.ginsfun WHERE fc = ? ", fcList.ToArray(), email);
                
                }

                // A missing address is replaced by an empty string, so the insert binds a string
                // rather than an empty wrapper.
                if (!email.HasValue())
                    email = new GString("");
            


            
                var adlName_temp = new GDbTypeList() { adlName }; // floowing Count(*) does not work with value amended for case
                count = database.SQL.SelectCount("SELECT Count(*) FROM vas.gdeladl WHERE adl = ? ", adlName_temp.ToArray());
                // The row is inserted only when no row has this name yet; an existing row keeps
                // its earlier ixs_gdt, run_id, expiry and mail.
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

            // The insert and the blob update are committed together here.
            database.Commit();
        }

    } // end class GGdeladlHelper

    #endregion
    //---------------------------------------------------------------------
}
