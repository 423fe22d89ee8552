using System;

namespace Telvovio.General
{
    /// <summary>
    /// Chyba s číslem chyby a číslem jejího textu. Texty samotné zde nejsou, zpráva se skládá z čísel
    /// a argumentů, např. "[21370149/21300216] Var.x".
    /// </summary>
    public class GException : Exception
    {
        public GException(int a_err_number, int a_err_text_number, params object[] a_args)
            : base(FormatMessage(a_err_number, a_err_text_number, a_args))
        {
            Code = a_err_number;
        }

        public int Code { get; }

        public static string FormatMessage(int a_err_number, int a_err_text_number, params object[] a_args)
        {
            string l_message = $"[{a_err_number}/{a_err_text_number}]";
            if (a_args != null && a_args.Length > 0)
            {
                l_message += " " + string.Join(" ", Array.ConvertAll(a_args, a => a?.ToString() ?? "null"));
            }
            return l_message;
        }
    }

    public class GInvalidCastException : GException
    {
        public GInvalidCastException(int a_err_number, int a_err_text_number, params object[] a_args)
            : base(a_err_number, a_err_text_number, a_args)
        {
        }
    }

    /// <summary>Heslo, které databázová vrstva čte při přihlášení.</summary>
    public interface IPasswordSecret
    {
        string Password { get; }
    }

    public class GSecureString : IPasswordSecret
    {
        public GSecureString(string a_value)
        {
            Password = a_value;
        }

        public string Password { get; }
    }
}
