/*
 * Data holders for the save and load helpers: the client database and machine identity in
 * GDbInfoDto, and one vas.ginlgdv answer row in GGinlgdvDto, which Load fills in place.
 */
using System;

namespace Telvovio.GdtSupport.Interface
{
    /// <summary>Údaje o databázi klienta.</summary>
    public class GDbInfoDto
    {
        public string db_guid { get; set; }
        /// <summary>
        /// Nullable here, whereas the answer DTO's run_id is a plain int that the helpers treat as
        /// absent when it is 0 or less.
        /// </summary>
        public int? run_id { get; set; }
        public string lic { get; set; }
        public string pc_name { get; set; }
        public string user_name { get; set; }
    }
}

namespace Telvovio.GdtSupport.Client.GdtExtSupportService
{
    /// <summary>Odpověď k běhu úlohy (vas.ginlgdv).</summary>
    public class GGinlgdvDto
    {
        public string resp_id { get; set; }
        public string ixs_gdt { get; set; }
        public DateTime dat_start { get; set; }
        public int verze { get; set; }
        public int run_id { get; set; }
        public int resp_stat { get; set; }
        public string popis { get; set; }
        public byte[] popis_rtf { get; set; }
    }
}
