/*
 * Shared enumerations and callback signatures for the evaluation engine: variable types, scopes,
 * run modes, include kinds, and user prompts and replies. The delegates carry host requests for
 * display, include, script load and unload, SQL variable reads and files.
 */
namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>Typ proměnné; VARIANT je proměnná bez typu.</summary>
    public enum VTYPE { VARIANT, STRING, INT16, INT32, INT64, MONEY, MONEY_F, DATE, DATETIME, BOOLEAN, BLOB, TABLE, eGAdtDataRow }

    /// <summary>Platnost proměnné.</summary>
    public enum VSCOPE { LOCAL, GLOBAL, CONSTANT }

    public enum VRUNTYPE { Interaktive, eScript, eBlock }

    public enum VRUNREZIM { ADS, eRun, _UKAZ_JEN_PREKLAD_UKAZU }

    public enum VTYPEINCLUDE { INCLUDE, INCLUDE_RET, TRY_INCLUDE }

    public enum GRequrementEnum { INFO, MessageBoxUserOptionsEnum, informace_ukonci, otazka_ignoruj_zastav }

    public enum GErrorUserResponseEnum { ignoruj, zastav, pridej_na_ignoraci, preruseni_ignorace, opakuj, informace_ukonci }

    /// <summary>
    /// Receives the variable's name, new value, type, optional precision and scope, and the task
    /// id.
    /// </summary>
    public delegate void OnVarValueChangedDelegate(string a_var_name, object a_var_value, VTYPE a_var_type, int? a_var_prec, VSCOPE a_platnost, int a_task_id);
    public delegate void OnDatabaseChangedDelegate(string a_profile, string a_login, int a_task_id);
    public delegate GAdtDisplayResponse OnDisplayRequredDelegate(GAdtDisplayRequest a_request);
    public delegate GAdtIncludeResponse OnIncludeRequredDelegate(GAdtIncludeRequest a_request);
    public delegate GAdtLoadScriptResponse OnLoadScriptRequredDelegate(GAdtLoadScriptRequest a_request);
    public delegate GAdtUnLoadScriptResponse OnUnLoadScriptRequredDelegate(GAdtUnLoadScriptRequest a_request);
    public delegate GAdtVarReadFromSqlResponse OnVarReadFromSqlRequredDelegate(GAdtVarReadFromSqlRequest a_request);
    public delegate GAdtGetFileResponse OnGetFileRequredDelegate(GAdtGetFileRequredRequest a_request);
}
