using System.Diagnostics;

namespace Telvovio.Install.Server
{
    /// <summary>Zápis příkazů ADT do protokolu událostí Windows; zdroj nese jméno profilu.</summary>
    public static class GGinisWindowsEventLog
    {
        public static void WriteAdtDbCommandSuccess(string a_profil, string a_text)
        {
            EventLog.WriteEntry("ADT " + a_profil, a_text, EventLogEntryType.Information);
        }

        public static void WriteAdtDbCommandError(string a_profil, string a_text)
        {
            EventLog.WriteEntry("ADT " + a_profil, a_text, EventLogEntryType.Error);
        }
    }
}
