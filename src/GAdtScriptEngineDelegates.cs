namespace Telvovio.Support.AdtScriptEngine
{
    //**************************************************************************
    public delegate void BeforCommandExecuteDelegate( Support.EvaluationEngine.GAdtCommand a_command);
    //**************************************************************************
    public delegate void AfterCommandExecutedDelegate( Support.EvaluationEngine.GAdtCommand a_command);
    //**************************************************************************
    public delegate void AfterCommandExecutedWithErrorDelegate( Support.EvaluationEngine.GAdtCommand a_command);
    //**************************************************************************
    public delegate void AfterDatabaseChangedDelegate( string a_profile, string a_login);
    //**************************************************************************
    public delegate void AfterVarValueChangedDelegate( Support.EvaluationEngine.GAdtVariable a_variable);
    //**************************************************************************

}
