/*
 * Request and response objects used by the evaluation engine for six kinds of exchange: showing a
 * message, including another file, loading a named script, unloading a named script, reading a
 * variable through SQL, and getting a file result. Each request, and each response except one,
 * takes all its values in the constructor and exposes them through get-only properties, so they
 * cannot be reassigned after creation. GAdtIncludeResponse is the exception: it is created empty
 * and filled afterwards.
 */
using System.Collections.Generic;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// The caption, the text and the command object are stored exactly as given; nothing here
    /// checks them for null or empty.
    /// </summary>
    public class GAdtDisplayRequest
    {
        public GAdtDisplayRequest(GRequrementEnum a_type, string a_caption, string a_text, GAdtCommand a_command)
        {
            type = a_type;
            caption = a_caption;
            text = a_text;
            command = a_command;
        }

        public GRequrementEnum type { get; }
        public string caption { get; }
        public string text { get; }
        public GAdtCommand command { get; }
    }

    public class GAdtDisplayResponse
    {
        public GAdtDisplayResponse(GErrorUserResponseEnum a_response)
        {
            ErrorUserResponse = a_response;
        }

        public GErrorUserResponseEnum ErrorUserResponse { get; }
    }

    public class GAdtIncludeRequest
    {
        /// <summary>
        /// a_parent and a_parametry are stored as references, not copies, so changes the caller
        /// later makes to the dictionary are seen through parametry, and the request keeps the
        /// engine it came from.
        /// </summary>
        public GAdtIncludeRequest(GEvaluationEngine a_parent, VTYPEINCLUDE a_include_type, string a_file_name, Dictionary<string, object> a_parametry)
        {
            AdtEvaluationEngine_parent = a_parent;
            include_type = a_include_type;
            file_name = a_file_name;
            parametry = a_parametry;
        }

        public VTYPEINCLUDE include_type { get; }
        public GEvaluationEngine AdtEvaluationEngine_parent { get; }
        public string file_name { get; }
        public Dictionary<string, object> parametry { get; }
    }

    public class GAdtIncludeResponse
    {
        /// <summary>
        /// This list is created together with the response and cannot be replaced, since the
        /// property has no setter; results are added to this same list rather than assigned.
        /// </summary>
        public List<object> returnValues { get; } = new List<object>();
        /// <summary>
        /// Starts false, and unlike the other members it can be set after construction.
        /// </summary>
        public bool IsHalt { get; set; }
    }

    public class GAdtLoadScriptRequest
    {
        public GAdtLoadScriptRequest(string a_script_name, string a_file_name, string a_script_text)
        {
            script_name = a_script_name;
            file_name = a_file_name;
            script_text = a_script_text;
        }

        public string script_name { get; }
        public string file_name { get; }
        public string script_text { get; }
    }

    public class GAdtLoadScriptResponse
    {
        public GAdtLoadScriptResponse(bool a_is_ok, string a_message)
        {
            is_ok = a_is_ok;
            message = a_message;
        }

        public bool is_ok { get; }
        public string message { get; }
    }

    public class GAdtUnLoadScriptRequest
    {
        public GAdtUnLoadScriptRequest(string a_script_name)
        {
            script_name = a_script_name;
        }

        public string script_name { get; }
    }

    public class GAdtUnLoadScriptResponse
    {
        public GAdtUnLoadScriptResponse(bool a_is_ok, string a_message)
        {
            is_ok = a_is_ok;
            message = a_message;
        }

        public bool is_ok { get; }
        public string message { get; }
    }

    public class GAdtVarReadFromSqlRequest
    {
        public GAdtVarReadFromSqlRequest(string a_file_name, string a_var_name)
        {
            file_name = a_file_name;
            var_name = a_var_name;
        }

        public string file_name { get; }
        public string var_name { get; }
    }

    public class GAdtVarReadFromSqlResponse
    {
        public GAdtVarReadFromSqlResponse(string a_value)
        {
            value = a_value;
        }

        public string value { get; }
    }

    public class GAdtGetFileRequredRequest
    {
        public GAdtGetFileRequredRequest(string a_file_name)
        {
            file_name = a_file_name;
        }

        public string file_name { get; }
    }

    public class GAdtGetFileResponse
    {
        public GAdtGetFileResponse(string a_result)
        {
            result = a_result;
        }

        public string result { get; }
    }
}
