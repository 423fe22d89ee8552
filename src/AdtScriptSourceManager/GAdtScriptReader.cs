/*
 * Defines the reader interface the script engine parses through, with an in-memory implementation.
 * The constructor detects the encoding, decodes the whole file once and builds a table of byte
 * offsets, one per character plus one for the end. These offsets let positions be reported in
 * bytes and let Seek map a byte offset back to a character index by binary search. Read advances
 * the index and keeps character, line and column counters plus the raw text in command_text_orig.
 * Seek moves only the index; counters and the last character are set separately through the Set_
 * methods.
 */
using System;
using System.IO;
using System.Text;

namespace Telvovio.Support.AdtScriptSourceManager
{
    public interface IGAdtScriptReader : IDisposable
    {
        string script_name { get; }
        Encoding encoding { get; }
        StringBuilder command_text_orig { get; set; }
        bool EndOfStream { get; }
        long stream_position { get; }
        long stream_position_peek { get; }
        long stream_end_position { get; }
        string percent_position { get; }
        int akt_char_num { get; }
        int akt_line_num { get; }
        int akt_line_char_num { get; }
        char Read();
        char Peek();
        int GetByteCountForChar(char a_char);
        void Seek(long a_stream_position, long a_stream_position_peek);
        void Set_akt_char_num(int a_value);
        void Set_akt_line_num(int a_value);
        void Set_akt_line_char_num(int a_value);
        void Set_last_char(char a_value);
    }

    /// <summary>
    /// Čte text scriptu znak po znaku. Kódování se bere z BOM (bez BOM UTF-8); pozice v proudu je
    /// bajtová pozice dalšího znaku v tomto kódování, Seek se na takovou pozici vrací. Řádky se
    /// počítají od nuly, CR LF je jeden konec řádku.
    /// </summary>
    public class GAdtScriptReader : IGAdtScriptReader
    {
        /// <summary>
        /// The decoded script without the BOM. _byte_pos[i] is the byte offset of character i, and
        /// its last entry is the end offset.
        /// </summary>
        private readonly string _text;
        private readonly long[] _byte_pos;
        /// <summary>
        /// Index of the next character to read.
        /// </summary>
        private int _pos = 0;
        /// <summary>
        /// Lets Read count CR LF as one line end.
        /// </summary>
        private char _last_char = '\0';

        public GAdtScriptReader(string a_script_name, byte[] a_data)
        {
            script_name = a_script_name;
            int l_bom = 0;
            encoding = new UTF8Encoding(false);
            // UTF-8 is tried first, then UTF-16 LE and BE. Without a match the BOM-less UTF-8 set
            // above stays, and no preamble is skipped.
            foreach (Encoding l_enc in new Encoding[] { Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                byte[] l_preamble = l_enc.GetPreamble();
                // A file shorter than a preamble cannot match it.
                if (a_data.Length >= l_preamble.Length && a_data.AsSpan(0, l_preamble.Length).SequenceEqual(l_preamble))
                {
                    encoding = l_enc;
                    l_bom = l_preamble.Length;
                    break;
                }
            }
            _text = encoding.GetString(a_data, l_bom, a_data.Length - l_bom);
            _byte_pos = new long[_text.Length + 1];
            // Offsets start after the BOM. With a UTF-8 BOM the first character is at byte 3, and
            // "aé" then ends at 3 + 1 + 2 = 6.
            _byte_pos[0] = l_bom;
            for (int i = 0; i < _text.Length; i++)
            {
                _byte_pos[i + 1] = _byte_pos[i] + GetByteCountForChar(_text[i]);
            }
            stream_end_position = _byte_pos[_text.Length];
        }

        public string script_name { get; }
        public Encoding encoding { get; }
        public StringBuilder command_text_orig { get; set; } = new StringBuilder();
        public bool EndOfStream { get { return _pos >= _text.Length; } }
        public long stream_position { get { return _byte_pos[_pos]; } }
        public long stream_position_peek { get { return _byte_pos[_pos]; } }
        public long stream_end_position { get; }
        public int akt_char_num { get; private set; }
        public int akt_line_num { get; private set; }
        public int akt_line_char_num { get; private set; }

        public string percent_position
        {
            // Integer percent of characters read, so 50 of 200 gives "25"; empty text gives an
            // empty string.
            get { return _text.Length == 0 ? "" : (_pos * 100 / _text.Length).ToString(); }
        }

        public char Read()
        {
            if (EndOfStream)
            {
                // At the end '\0' is returned without touching the counters or command_text_orig.
                return '\0';
            }
            char l_znak = _text[_pos++];
            command_text_orig.Append(l_znak);
            akt_char_num++;
            // CR always starts a new line, while LF does so only when not after CR, so CR LF
            // counts once. LF never adds a column.
            if (l_znak == '\r' || (l_znak == '\n' && _last_char != '\r'))
            {
                akt_line_num++;
                akt_line_char_num = 0;
            }
            else if (l_znak != '\n')
            {
                akt_line_char_num++;
            }
            _last_char = l_znak;
            return l_znak;
        }

        public char Peek()
        {
            return EndOfStream ? '\0' : _text[_pos];
        }

        public int GetByteCountForChar(char a_char)
        {
            // Each half of a surrogate pair counts two bytes: the pair is four in UTF-8 and in UTF-16.
            return char.IsSurrogate(a_char) ? 2 : encoding.GetByteCount(new[] { a_char });
        }

        public void Seek(long a_stream_position, long a_stream_position_peek)
        {
            // Only exact character boundaries are found; an offset inside a character or past the
            // end throws. This reader reports both positions as equal, so the first one sets the
            // new index.
            int l_pos = Array.BinarySearch(_byte_pos, a_stream_position);
            if (l_pos < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(a_stream_position));
            }
            _pos = l_pos;
        }

        /// <summary>
        /// These setters change only the counters and the last character, which Seek leaves as they
        /// were.
        /// </summary>
        public void Set_akt_char_num(int a_value) { akt_char_num = a_value; }
        public void Set_akt_line_num(int a_value) { akt_line_num = a_value; }
        public void Set_akt_line_char_num(int a_value) { akt_line_char_num = a_value; }
        public void Set_last_char(char a_value) { _last_char = a_value; }

        public void Dispose()
        {
        }
    }
}
