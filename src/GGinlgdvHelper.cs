/*
 * Saves and loads the answer to one task run, kept in vas.ginlgdv, using the DTO both as input and
 * as output. Save first makes sure vas.ginlgdt has a row for the ixs_gdt and dat_start pair. It
 * then updates the answer found by db_guid, ixs_gdt and dat_start, or else the one found by
 * run_id, and inserts a new answer only when neither key finds exactly one row; everything is
 * committed at the end. Load searches by resp_id, then by the db_guid/ixs_gdt/dat_start triple,
 * then by run_id, and copies the first unique match into the DTO. When nothing matches, the DTO is
 * left unchanged.
 */
using Telvovio.General;

namespace Telvovio.Support.AdtScriptEngine
{
    public class GGinlgdvHelper
    {
        //---------------------------------------------------------------------
        public static void Save(Telvovio.Support.Database.GDatabase database, Telvovio.GdtSupport.Interface.GDbInfoDto dbInfo, Telvovio.GdtSupport.Client.GdtExtSupportService.GGinlgdvDto ginlgdvDto)
        {
            // The parent row is keyed by ixs_gdt and dat_start. It is created once, with no stop
            // date, the literal result 'x' and the DTO's verze, and this method never updates it.
            var holder = new GDbTypeList() { ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start };


            if (0 == database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdt WHERE ixs_gdt = ? AND dat_start = ? ", holder.ToArray()))
            {
                var holder2 = new GDbTypeList() { ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start, ginlgdvDto.verze };
                const string sql = @"INSERT INTO vas.ginlgdt ( ixs_gdt, dat_start, dat_stop, vysledek_txt, verze ) 
                                    VALUES ( ?, ?, null, 'x', ? ) ";
                database.SQL.Execute(sql, holder2.ToArray());
            }


            // db_guid comes from dbInfo, not from the DTO, so the same task start seen from
            // another database gets its own answer row.
            var holder3 = new GDbTypeList() { dbInfo.db_guid, ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start };

            int count = database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdv WHERE db_guid = ? AND ixs_gdt = ? AND dat_start = ? ", holder3.ToArray());
            // Only an exact single match is updated. The update rewrites the machine, user, status
            // and texts and stamps dat_zmena with the database's current time; resp_id, verze and
            // run_id keep their stored values.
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
                    // Second key: a positive run_id held by exactly one row. A run_id of 0 or less
                    // skips straight to the insert.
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
                    // This branch is also reached when a key matches several rows; the DTO's
                    // resp_id becomes the key of the new row.
                    var holder6 = new GDbTypeList() { ginlgdvDto.resp_id, dbInfo.lic, dbInfo.db_guid
                                                                            , dbInfo.pc_name, dbInfo.user_name, ginlgdvDto.resp_stat
                                                                             , ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start
                                                                             , ginlgdvDto.verze, ginlgdvDto.run_id, ginlgdvDto.popis };
                    // {0} is filled with the database's current-time expression by string.Format
                    // before execution; all other values go in as parameters.
                    const string sql = @"INSERT INTO vas.ginlgdv ( resp_id, dat_zmena, lic, db_guid, pc_name, user_name, resp_stat, ixs_gdt, dat_start, verze, run_id, popis ) 
                                    VALUES ( ?, {0}, ?, ?, ?, ?, ?, ?, ?, ?, ?, ? )";
                    database.SQL.Execute(string.Format(sql, database.DBConst.Sysdate), holder6.ToArray());

                    var idTxt = new GDbTypeList() { ginlgdvDto.resp_id };
                    // popis_rtf is written in a second statement through the blob call, keyed by
                    // the resp_id just inserted.
                    database.SQL.UpdateBlob("UPDATE vas.ginlgdv SET popis_rtf = ? WHERE resp_id = ?", ginlgdvDto.popis_rtf, idTxt.ToArray());
            }

            // The parent insert, the answer change and the blob write are committed together.
            database.Commit();
        }

        //---------------------------------------------------------------------
        public static void Load(Telvovio.Support.Database.GDatabase database, Telvovio.GdtSupport.Interface.GDbInfoDto dbInfo, Telvovio.GdtSupport.Client.GdtExtSupportService.GGinlgdvDto ginlgdvDto)
        {
        
            // Built from the DTO's values at entry. The resp_id branch may overwrite ixs_gdt and
            // dat_start, but it returns before this list is used.
            var holder = new GDbTypeList() { dbInfo.db_guid , ginlgdvDto.ixs_gdt, ginlgdvDto.dat_start };

            // Output wrappers, filled by SelectImmediate in the order of the selected columns.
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
                // First choice: a non-blank resp_id held by exactly one row. The stored ixs_gdt,
                // verze and dat_start replace whatever the caller passed.
                var holder2 = new GDbTypeList() {  new GString(ginlgdvDto.resp_id)};
                database.SQL.SelectImmediate("SELECT resp_stat, popis_rtf, ixs_gdt, verze, dat_start FROM vas.ginlgdv WHERE resp_id = ? ", holder2.ToArray(), resp_stat_temp, popis_rtf, ixs_gdt_txt, verze, date_start);
                // These casts go through the wrappers' conversion operators, so resp_stat and
                // verze receive the stored integers and popis_rtf the stored byte array.
                ginlgdvDto.resp_stat = (int)resp_stat_temp;
                ginlgdvDto.popis_rtf = (byte[])popis_rtf;
                ginlgdvDto.ixs_gdt = ixs_gdt_txt;
                ginlgdvDto.verze = verze;
                ginlgdvDto.dat_start = date_start;
                return;
            }

            // Second choice: the db_guid, ixs_gdt and dat_start triple. Here resp_id is taken from
            // the row, while ixs_gdt and dat_start keep the caller's values because they were the
            // key.
            int count = database.SQL.SelectCount("SELECT Count(*) FROM vas.ginlgdv WHERE db_guid = ? AND ixs_gdt = ? AND dat_start = ? ", holder.ToArray());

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
                // Last choice, tried only for a positive run_id: a unique row fills every field.
                // No match, or several matches, return with the DTO as it was passed in.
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
