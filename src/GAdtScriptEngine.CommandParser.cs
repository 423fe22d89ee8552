/*
 * Reads the next command from the script reader in two passes and returns it as a GAdtCommand, or
 * null when the stream ends before any command text. The first pass skips blanks, a leading ';',
 * "--" line comments and "#region"/"#endregion" lines, then reads the leading keyword to classify
 * the command either as a "--##" directive or as an SQL statement. The second pass reads the body
 * up to its terminator. It replaces each string literal, ":V" bind argument and "--" comment with
 * a generated name whose original text goes into the parameter dictionary, and it replaces
 * "@(name)" in directive text with the variable's value. The reader's character, line and byte
 * counters supply the command's start and end positions. Any GAdtException raised without a
 * command gets one built from the state reached.
 */
using System;
using System.Text;
using Telvovio.Support.EvaluationEngine;
using Telvovio.General;

namespace Telvovio.Support.AdtScriptEngine
{
	/// <summary>ADT script parser.</summary>
	public partial class GAdtScriptEngine : IDisposable
	{

		/// <summary>Reads the ADT-command from the AdtScriptReader.</summary>
		public GAdtCommand ReadNextCommand_internal()
		{

			// Stays null unless command text is found; a null result tells the caller that the
			// stream held no further command.
			GAdtCommand command;
			command = null;

			// Maps each generated name written into the command text (Con., Bin., Com. or _cu
			// names) to the original text it replaces; every GAdtCommand built here receives this
			// dictionary.
			var cmd_parameters = new System.Collections.Generic.Dictionary<string, object>();

			//Variables used to create command 
			StringBuilder word_str = new StringBuilder();
			// Scratch buffer shared by several states: the body of an open string literal, the
			// name after ":" in a bind argument, the name inside "@(...)", or the text of a
			// trailing comment. Each state clears it when it finishes.
			string combination = "";
			// Holds the whole "VAL.(...)" expression while it is open, including the generated
			// names of literals found inside it.
			string val_combination = "";
			string word_standard_constant = "";
			// Ordinal for literal and comment names, taken as the dictionary size plus one, so the
			// first name in a command is numbered 1.
			int word_standard_constant_number = 0;
			// The character most recently read and now being processed.
			char first_in_string_char = ' ';
			// The next character from Peek, or null once the stream has ended; used for look-ahead
			// such as "--#", a doubled quote and ";;".
			char? char_0 = null;
			// The character read before the current one; checked for 'N' and '$' in front of an
			// opening quote.
			char? char_1 = null;

			//automatik variable
			bool process_char_again = false;
			// The quote character (' or ") that opened the current literal; a space while no
			// literal is open.
			char quotation_mark_code = ' ';
			bool quotation_mark_is_opened = false;
			// Set when an 'N' directly precedes the opening quote, which gives the literal a
			// Con._csn name.
			bool national_string_constant = false;
			// Set after a backslash; inside a literal it starts an escape, outside one it stops
			// the next quote from opening a literal.
			bool escape_is_opened = false;
			// Set after a single quote inside a literal that may be the first half of a doubled ''
			// pair; the next quote is then taken as the second half instead of the end.
			bool quotation_mark_closed_now = false;
			// Tracks whether the last written character was a separator, so runs of blanks
			// collapse to one space in directive text and the keyword loops know the first word
			// has ended.
			bool was_space_character = true;
			// Set after a lone '-' so that the next '-' is recognised as the start of a comment or
			// directive.
			bool previous_char_is_minus = false;
			// True while a name after ":V" is being collected.
			bool is_in_bind_argument = false;
			// True from the character after "VAL." up to the closing ')'.
			bool is_in_val_func_open = false;
			// True between "@(" and its closing ')'.
			bool is_in_func_cv_ca_cu = false;
			// Set once the command is complete; in the first pass it marks one-word directives
			// that take no body, and in the second pass it stops reading.
			bool command_text_ready = false;
			// True for commands that start with an SQL keyword; selects LINE instead of NONE as
			// the command's base type.
			bool command_is_sql = false;
			// Command kind found by the first pass, such as "IF", "SELECT" or "SQL:..."; empty
			// while still unknown.
			string command_type = "";
			// Set for LET and SET until the first '=', so that a "@(name)" on the target side
			// defines a variable instead of reading one.
			bool is_let_target = false;
			// Start and end positions of the command in characters, lines and bytes, filled from
			// the reader's counters and passed to every GAdtCommand built here.
			int command_start_position_as_char = 0;
			int command_start_line_num = 0;
			int command_start_line_position_as_char = 0;
			int command_end_line_num = 0;
			int command_end_position_as_char = 0;
			int command_end_line_position_as_char = 0;
			// Reader byte position taken just before each read of the first pass.
			long read_position_as_byte = 0;
			long command_start_position_as_byte = 0;
			long command_start_position_as_byte_peek = 0;

			// Bind-argument names (Bin._ca, Bin._cv, _cu) are numbered from this counter, so each
			// command starts again at 1.
			this.m_argument_count = 0;
			// The reader's original-text buffer is replaced for each command and replaced again
			// where the command's first character is found.
			this._AdtScriptReader.command_text_orig = new StringBuilder();

			try
			{

				// Primes the look-ahead before the first read.
				char_0 = this._AdtScriptReader.Peek();

				// First pass: consume characters until the command's kind is known. Blanks, a
				// leading ';', "--" line comments and "#region" lines are skipped; a "--#" prefix
				// or a character accepted by IsFirstCharForSqlCommand ends the pass with a break;
				// anything else raises a syntax error.
				while (!this._AdtScriptReader.EndOfStream && !command_text_ready)
				{

					// Byte position before the read, used as the start of an SQL command whose
					// first character is read now.
					read_position_as_byte = this._AdtScriptReader.stream_position;

					char_1 = first_in_string_char;
					first_in_string_char = this._AdtScriptReader.Read();
					char_0 = this._AdtScriptReader.Peek();

					// Blanks and line breaks before a command are skipped.
					if ( first_in_string_char == ' ' || first_in_string_char == '\t' || first_in_string_char == '\r' || first_in_string_char == '\n')
					{

						// A '-' followed by a blank is a lone minus, which cannot begin anything
						// here; the error carries "-" as the offending text.
						if (previous_char_is_minus)
						{
							command_end_position_as_char = this._AdtScriptReader.akt_char_num;
							command_end_line_num = this._AdtScriptReader.akt_line_num;
							command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

							command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
							throw new GAdtInvalidSyntaxException(21370055, 21300108, command, "-");
						}

						// Any other blank just clears the pending '-'.
						previous_char_is_minus = false;
					}
					else if (first_in_string_char == '-' & previous_char_is_minus && char_0 != null && char_0 == '#')
					{
						if (word_str.Length != 0)
						{
							command_end_position_as_char = this._AdtScriptReader.akt_char_num;
							command_end_line_num = this._AdtScriptReader.akt_line_num;
							command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

							command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
							throw new GAdtInvalidSyntaxException(21370053, 21300107, command);
						}

						// The second '-' has already been read, so the start moves back by the
						// byte width of both dashes to point at the first one; the character
						// counts move back by 2 in the same way.
						read_position_as_byte = this._AdtScriptReader.stream_position - this._AdtScriptReader.GetByteCountForChar('-') - this._AdtScriptReader.GetByteCountForChar('-');
						long read_position_as_byte_peek = this._AdtScriptReader.stream_position_peek - this._AdtScriptReader.GetByteCountForChar('-') - this._AdtScriptReader.GetByteCountForChar('-');

						command_start_position_as_byte = read_position_as_byte;
						command_start_position_as_byte_peek = read_position_as_byte_peek;
						command_start_position_as_char = this._AdtScriptReader.akt_char_num - 2;
						command_start_line_num = this._AdtScriptReader.akt_line_num;
						command_start_line_position_as_char = this._AdtScriptReader.akt_line_char_num - 2;

						// The reader's original-text buffer restarts at the directive and is
						// seeded with the two dashes already consumed.
						this._AdtScriptReader.command_text_orig = new StringBuilder();
						this._AdtScriptReader.command_text_orig.Append("--");

						word_str.Append("--");
						// Cleared so that the keyword loop runs until it meets a separator.
						was_space_character = false;

						// Reads the keyword after "--": it ends at a blank, ';' or '(' and is
						// stored with a trailing space (or with the '('), so "--##if x" yields
						// "--##IF " after upper-casing; end of stream ends it with no space.
						do
						{

							char_1 = first_in_string_char;
							first_in_string_char = this._AdtScriptReader.Read();

							if (first_in_string_char == ';')
							{

								// A ';' ends the keyword and is marked for reprocessing, so the
								// second pass can treat it as the terminator.
								word_str.Append(' ');
								was_space_character = true;
								process_char_again = true;

							}
							else if (first_in_string_char == '\n' || first_in_string_char == '\r' || first_in_string_char == ' ' || first_in_string_char == '\t')
							{

								if (was_space_character)
								{
									continue;
								}
								word_str.Append(' ');
								was_space_character = true;

							}
							else
							{
								// A '(' right after the keyword ends the word and stays in it, so
								// "--##CATCH(" has no exact case and is matched by the prefix
								// tests in the default branch.
								if (first_in_string_char == '(')
								{
									if (!was_space_character)
									{
										word_str.Append(first_in_string_char);
										was_space_character = true;
									}
								}
								else
								{
									word_str.Append(first_in_string_char);
								}

							}
						}
						while (!(this._AdtScriptReader.EndOfStream | was_space_character));


						// Exact matches include the trailing space. Cases that set
						// command_text_ready are complete after the keyword; the others get a body
						// read in the second pass up to their terminator.
						string word_str_command = word_str.ToString().ToUpper();
						switch (word_str_command)
						{
							case "--##IF ":
								command_type = "IF";
								break;
							case "--##ENDIF ":
								command_text_ready = true;
								command_type = "ENDIF";
								// A line break right after ENDIF is marked for reprocessing.
								if (first_in_string_char == '\n' || first_in_string_char == '\r')
								{
									process_char_again = true;
								}
								break;
							case "--##ELSEIF ":
								command_type = "ELSEIF";
								break;
							case "--##ELSE ":
								command_text_ready = true;
								command_type = "ELSE";
								this._AdtScriptReader.command_text_orig.Remove(this._AdtScriptReader.command_text_orig.Length - 1, 1);
								process_char_again = true;
								break;
							case "--##DO_WHILE ":
								command_type = "WHILE";
								break;
							case "--##END_LOOP ":
								command_text_ready = true;
								command_type = "ENDLOOP";
								process_char_again = true;
								break;
							case "--##CONTINUE ":
								command_text_ready = true;
								command_type = "CONTINUE";
								process_char_again = true;
								break;
							case "--##EXIT ":
								command_text_ready = true;
								command_type = "EXIT";
								process_char_again = true;
								break;
							case "--##HALT ":
								command_text_ready = true;
								command_type = "HALT";
								process_char_again = true;
								break;
							case "--##COMMIT ":
								command_text_ready = true;
								command_type = "COMMIT";
								process_char_again = true;
								break;
							case "--##FINALLY ":
								command_text_ready = true;
								command_type = "FINALLY";
								this._AdtScriptReader.command_text_orig.Remove(this._AdtScriptReader.command_text_orig.Length - 1, 1);
								process_char_again = true;
								break;
							case "--##ROLLBACK ":
								command_text_ready = true;
								command_type = "ROLLBACK";
								process_char_again = true;
								break;
							case "--##STOP ":
								command_text_ready = true;
								command_type = "STOP";
								process_char_again = true;
								break;
							case "--##MACRO ":
								command_type = "MACRO";
								break;
							case "--##ERROR ":
								command_type = "ERROR";
								break;
							case "--##LET ":
							case "--##SET ":
								// LET and SET share one type; both switch on target mode for
								// "@(name)".
								is_let_target = true;
								command_type = "LET";
								break;
							case "--##COMMENT_BEGIN ":
								command_text_ready = true;
								command_type = "COMMENT";
								process_char_again = true;
								break;
							case "--##COMMENT_END ":
								command_text_ready = true;
								command_type = "COMMENT";
								process_char_again = true;
								break;
							// Written with a blank after the keyword, CATCH is complete at once;
							// written as "--##CATCH(" it reaches the prefix test instead and its
							// body runs up to the first ')'.
							case "--##CATCH ":
								command_text_ready = true;
								command_type = "CATCH";
								break;
							case "--##TRY ":
								command_text_ready = true;
								command_type = "TRY";
								this._AdtScriptReader.command_text_orig.Remove(this._AdtScriptReader.command_text_orig.Length - 1, 1);
								process_char_again = true;
								break;
							case "--##ENDTRY ":
								command_text_ready = true;
								command_type = "ENDTRY";
								this._AdtScriptReader.command_text_orig.Remove(this._AdtScriptReader.command_text_orig.Length - 1, 1);
								process_char_again = true;
								break;
							case "--##THROW ":
								command_type = "THROW";
								break;
							case "--##RECONNECT ":
								command_text_ready = true;
								command_type = "RECONNECT";
								process_char_again = true;
								break;
							case "--##MULTITASK ":
								command_type = "MULTITASK";
								break;
							case "--##KONEC ":
								command_text_ready = true;
								command_type = "KONEC";
								process_char_again = true;
								break;
							case "--##ZUDPARAM ":
								command_type = "ZUDPARAM";
								break;
							case "--##MESSAGEBOX ":
								command_type = "MESSAGEBOX";
								break;
							case "--##REPEAT ":
								command_type = "REPEAT";
								// REPEAT is recognised only to be rejected; the exception has no
								// command, and the catch block attaches one.
								throw new GAdtInvalidSyntaxException(21370060, 21300109, null, word_str.ToString());
							case "--##DEFINE ":
								command_type = "DEFINE";
								break;
							case "--##RETURN ":
								command_type = "RETURN";
								break;
							case "--##SEPAR ":
								command_type = "SEPAR";
								break;
							// A bare "--##" followed by a blank is classified as FUNCTION.
							case "--## ":
								command_type = "FUNCTION";
								break;
							default:
								// Command not found, try ato command
								string command_text = word_str.ToString();

								// Keywords followed by '(' or the end of stream, and keywords with
								// no exact case such as INCLUDE, land here. The prefix tests run
								// in order, so TRY_INCLUDE must stay before TRY; "--##INCLUDE
								// file" and "--##INCLUDE(" both give INCLUDE.
								if (command_text.StartsWith("--##IGNORE", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "IGNORE";
								}
								else if (command_text.StartsWith("--##STOP", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "STOP";
								}
								else if (command_text.StartsWith("--##NEPIS", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "NEPIS";
								}
								else if (command_text.StartsWith("--##INCLUDE", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "INCLUDE";
								}
								else if (command_text.StartsWith("--##TRY_INCLUDE", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "TRY_INCLUDE";
								}
								else if (command_text.StartsWith("--##MACRO", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "MACRO";
								}
								else if (command_text.StartsWith("--##RETURN", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "RETURN";
								}
								else if (command_text.StartsWith("--##MESSAGEBOX", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "MESSAGEBOX";
								}
								else if (command_text.StartsWith("--##ON_ERROR", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "ON_ERROR";
								}
								else if (command_text.StartsWith("--##THROW", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "THROW";
								}
								else if (command_text.StartsWith("--##TRY", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "TRY";
								}
								else if (command_text.StartsWith("--##CATCH", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "CATCH";
								}
								else
								{

									// Any other text starting with "--#" is an unknown directive
									// and is rejected with the text read so far.
									if (command_text.StartsWith("--#", StringComparison.InvariantCultureIgnoreCase))
									{
										command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, command_text, command_text, this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, this._AdtScriptReader.akt_char_num, command_start_line_num, this._AdtScriptReader.akt_line_num, command_start_line_position_as_char, this._AdtScriptReader.akt_line_char_num, new System.Collections.Generic.Dictionary<string, object>());
										throw new GAdtInvalidSyntaxException(21370096, 21300195, command, command_text);
									}

									// This is not adt/dgt command, it is comment (for package files "# This is comment with sharp")
									if (this._AdtEvalEng.run_rezim == VRUNREZIM._UKAZ_JEN_PREKLAD_UKAZU)
									{
										command_text_ready = true;
										command_type = "COMMENT";
										do
										{
											char_1 = first_in_string_char;
											first_in_string_char = this._AdtScriptReader.Read();
											if (first_in_string_char == '\n' || first_in_string_char == '\r')
											{
												break;
											}
										}
										while (!this._AdtScriptReader.EndOfStream);

									}
									else
									{
										command_end_position_as_char = this._AdtScriptReader.akt_char_num;
										command_end_line_num = this._AdtScriptReader.akt_line_num;
										command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

										command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
										throw new GAdtInvalidSyntaxException(21370052, 21300106, command, word_str.ToString());

									}
								}
								break;

						}

						// Leaves the first pass; the second pass continues after the keyword, or
						// with the separator marked for reprocessing.
						previous_char_is_minus = false;
						break;

					}
					else if (this.IsFirstCharForSqlCommand(first_in_string_char))
					{

						// The first character has already been read, so positions are taken one
						// back: the byte position from before that read.
						command_start_position_as_byte = read_position_as_byte;
						command_start_position_as_byte_peek = this._AdtScriptReader.stream_position_peek - this._AdtScriptReader.GetByteCountForChar(first_in_string_char);
						command_start_position_as_char = this._AdtScriptReader.akt_char_num - 1;
						command_start_line_num = this._AdtScriptReader.akt_line_num;
						command_start_line_position_as_char = this._AdtScriptReader.akt_line_char_num - 1;

						this._AdtScriptReader.command_text_orig = new StringBuilder();
						this._AdtScriptReader.command_text_orig.Append(first_in_string_char);

						word_str.Append(first_in_string_char);
						was_space_character = false;

						// The SQL keyword ends only at a blank or ';', so "SELECT(" keeps growing
						// until the next separator.
						do
						{

							char_1 = first_in_string_char;
							first_in_string_char = this._AdtScriptReader.Read();

							if (first_in_string_char == ';')
							{

								word_str.Append(' ');
								was_space_character = true;
								process_char_again = true;

							}
							else if (first_in_string_char == '\n' || first_in_string_char == '\r' || first_in_string_char == ' ' || first_in_string_char == '\t')
							{

								if (was_space_character)
								{
									continue;
								}
								word_str.Append(' ');
								was_space_character = true;

							}
							else
							{

								word_str.Append(first_in_string_char);

							}

						}
						while (!(this._AdtScriptReader.EndOfStream | was_space_character));

						// Keywords are compared upper-cased together with their trailing space;
						// unknown words fall to the default branch.
						string word_text_command = word_str.ToString().ToUpper();

						switch (word_text_command)
						{
							case "SELECT ":
							case "WITH ":
								command_type = "SELECT";
								break;
							case "INSERT ":
								command_type = "INSERT";
								break;
							case "UPDATE ":
								command_type = "UPDATE";
								break;
							case "UPDATEBLOB ":
								command_type = "UPDATEBLOB";
								break;
							case "DELETE ":
								command_type = "DELETE";
								break;
							case "TRUNCATE ":
								command_type = "TRUNCATE";
								break;
							case "CREATE ":
								command_type = "CREATE";
								break;
							case "ALTER ":
								command_type = "ALTER";
								break;
							case "RENAME ":
								command_type = "RENAME";
								break;
							case "DROP ":
								command_type = "DROP";
								break;
							case "GRANT ":
								command_type = "GRANT";
								break;
							case "REVOKE ":
								command_type = "REVOKE";
								break;
							case "SET ":
								command_type = "SET";
								break;
							case "COMMIT ":
								command_type = "COMMIT";
								break;
							case "MERGE ":
								command_type = "MERGE";
								break;
							case "ROLLBACK ":
								command_type = "ROLLBACK";
								break;
							// REPEAT and FREPEAT are recognised only to be rejected.
							case "REPEAT ":
								command_type = "REPEAT";
								throw new GAdtInvalidSyntaxException(21370061, 21300110, null, word_str.ToString());
							case "FREPEAT ":
								command_type = "FREPEAT";
								throw new GAdtInvalidSyntaxException(21370062, 21300111, null, word_str.ToString());
							default:
								// Command not found, try ato command
								string command_text = word_str.ToString();

								if (command_text.StartsWith("LOAD", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "LOAD";
								}
								else if (command_text.StartsWith("UNLOAD", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "UNLOAD";
								}
								else if (command_text.StartsWith("OUTPUT", StringComparison.InvariantCultureIgnoreCase))
								{
									command_type = "OUTPUT";
								}
								else
								{
									// Any other first word becomes the type with an "SQL:" prefix;
									// for example "explain " gives "SQL:EXPLAIN".
									command_type = "SQL:" + command_text.ToUpper().Trim();
								}
								break;
						}

						// The SQL flag makes the second pass keep blanks as written and skip
						// "@(...)" substitution and the directive end words.
						command_is_sql = true;
						break;

					}
					else if (first_in_string_char == '-' & previous_char_is_minus)
					{
						// A "--" not followed by '#' is a line comment before the command: skip
						// it, consuming the line break. `|` binds tighter than `||`, so the loop
						// stops at end of stream, '\n' or '\r'.
						do
						{

							char_1 = first_in_string_char;
							first_in_string_char = this._AdtScriptReader.Read();

						}
						while (!(this._AdtScriptReader.EndOfStream | first_in_string_char == '\n' || first_in_string_char == '\r'));

						previous_char_is_minus = false;
						// Refreshes the look-ahead after the skipped line.
						char_0 = this._AdtScriptReader.Peek();

					}
					else if (first_in_string_char == '-' && !previous_char_is_minus && char_0 != null && char_0 != '-')
					{

						command_end_position_as_char = this._AdtScriptReader.akt_char_num;
						command_end_line_num = this._AdtScriptReader.akt_line_num;
						command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

						command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
						throw new GAdtInvalidSyntaxException(21370008, 21300105, (GAdtCommand)null, first_in_string_char.ToString(), word_str.ToString(), this._AdtScriptReader.script_name, script_stack, this._AdtScriptReader.akt_line_num.ToString());

					}
					else if (first_in_string_char == '-' && !previous_char_is_minus)
					{

						// Only remembered here; the next character decides between comment,
						// directive and error.
						previous_char_is_minus = true;

					}
					else
					{

						if (word_str.Length == 0 && first_in_string_char == ';')
						{

							// Skip the first ';' in the line
							// This is need when ';' is the first command in line after sql command on the previous line
							// test_code\selftest\dtest\dtest.dtl

						}
						else if (word_str.Length == 0 && first_in_string_char == '#')
						{

							// A '#' line must be "#region" or "#endregion": the first blank after
							// the '#' checks the text read so far, and any other word raises a
							// syntax error. The match is a case-insensitive suffix, so any word
							// ending in "region" is accepted. After the tag the rest of the line
							// is skipped.
							StringBuilder comment_text = new StringBuilder();
							bool start_tag_found = false;
							do
							{

								char_1 = first_in_string_char;
								first_in_string_char = this._AdtScriptReader.Read();

								if (!start_tag_found)
								{

									if (first_in_string_char == ' ' || first_in_string_char == '\t' || first_in_string_char == '\r' || first_in_string_char == '\n')
									{

										if (comment_text.EndsWith("region", StringComparison.InvariantCultureIgnoreCase) || comment_text.EndsWith("endregion", StringComparison.InvariantCultureIgnoreCase))
										{
											start_tag_found = true;
										}
										else
										{

											command_end_position_as_char = this._AdtScriptReader.akt_char_num;
											command_end_line_num = this._AdtScriptReader.akt_line_num;
											command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

											command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
											throw new GAdtInvalidSyntaxException(21370144, 21300215, (GAdtCommand)null, first_in_string_char.ToString(), word_str.ToString(), this._AdtScriptReader.script_name, script_stack, this._AdtScriptReader.akt_line_num.ToString());
										}
									}
									comment_text.Append(first_in_string_char);
								}

							}
							while (!(this._AdtScriptReader.EndOfStream | first_in_string_char == '\n' || first_in_string_char == '\r'));

							previous_char_is_minus = false;
							char_0 = this._AdtScriptReader.Peek();

						}
						else
						{

							// Any other character before a command is an unexpected-character
							// error.
							command_end_position_as_char = this._AdtScriptReader.akt_char_num;
							command_end_line_num = this._AdtScriptReader.akt_line_num;
							command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

							command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
							throw new GAdtInvalidSyntaxException(21370007, 21300104, command, first_in_string_char.ToString(), word_str.ToString(), this._AdtScriptReader.script_name, this._AdtScriptReader.akt_line_num.ToString());

						}

					}
				}

				// Refreshes the look-ahead at the start of the second pass.
				char_0 = this._AdtScriptReader.Peek();

				// NONE marks directive text and LINE marks SQL text; the value decides blank
				// handling, "@(" substitution and end-word checks below, and it becomes the
				// finished command's base type.
				GAdtCommand.CommandBaseTypeEnum command_part_type = GAdtCommand.CommandBaseTypeEnum.NONE;
				if (command_is_sql)
				{
					command_part_type = GAdtCommand.CommandBaseTypeEnum.LINE;
				}


				// Second pass: read the body up to its terminator. Each cycle takes one character,
				// or repeats the last one when process_char_again is set. It routes the character
				// in order through literal closing, literal opening, literal body, VAL.(...), bind
				// argument, "@(...)", terminator, blanks, comments and ordinary text.
				while (!this._AdtScriptReader.EndOfStream)
				{

					// A command already marked complete stops here before another character is
					// read.
					if (command_text_ready)
					{
						char_0 = this._AdtScriptReader.Peek();
						command_text_ready = true;
						is_in_val_func_open = false;
						is_in_bind_argument = false;
						quotation_mark_is_opened = false;
						quotation_mark_closed_now = false;
						escape_is_opened = false;
						was_space_character = false;
						previous_char_is_minus = false;

						break;
					}

					// Set when a ';' ended the keyword or when a bind argument ended on a non-name
					// character.
					if (process_char_again)
					{
						// The current character is processed again
						process_char_again = false;
					}
					else
					{
						char_1 = first_in_string_char;
						first_in_string_char = this._AdtScriptReader.Read();
						// At end of stream the look-ahead is cleared, so the branches below see
						// char_0 as null.
						if (this._AdtScriptReader.EndOfStream)
						{
							char_0 = null;
						}
						else
						{
							char_0 = this._AdtScriptReader.Peek();
						}

					}

					// Closing-quote check. In a single-quote literal a quote directly followed by
					// another quote is not the end: the pair goes to the body handling below,
					// which keeps both quotes in the value, so 'it''s' stores it''s.
					if (quotation_mark_is_opened && !escape_is_opened && first_in_string_char == quotation_mark_code)
					{

						// Quotation mark was found, end finished
						if (!quotation_mark_closed_now || quotation_mark_code != '\'')
						{

							// When is last quotation mark (" or ') -> process else read next char and add to string 
							if (quotation_mark_code == '\'' && char_0 != null && char_0 == quotation_mark_code)
							{
								// Double quotation ('') mark found -> it is escape sequence -> cont read and add to string
							}
							else
							{

								// This is last quotation mark -> add string to command parameters
								quotation_mark_is_opened = false;
								quotation_mark_closed_now = false;
								was_space_character = false;
								escape_is_opened = false;
								previous_char_is_minus = false;

								// Literal names are Con._csn for N'...', Con._csa for '...' and
								// Con._csu for "...", numbered by dictionary size plus one and
								// zero-padded to m_symbol_size minus 4 digits. With m_symbol_size
								// 8 and two earlier entries, a single-quoted literal becomes
								// Con._csa0003.
								word_standard_constant_number = cmd_parameters.Count + 1;

								if (national_string_constant)
								{
									word_standard_constant = "Con._csn" + word_standard_constant_number.ToString().PadLeft(this.m_symbol_size - 4, '0');
								}
								else if (quotation_mark_code == '\'')
								{
									word_standard_constant = "Con._csa" + word_standard_constant_number.ToString().PadLeft(this.m_symbol_size - 4, '0');
								}
								else
								{
									word_standard_constant = "Con._csu" + word_standard_constant_number.ToString().PadLeft(this.m_symbol_size - 4, '0');
								}

								national_string_constant = false;

								// Translates tilde escapes in the literal: "~~" to '~', and "~r",
								// "~n" and "~t" to CR, LF and tab. Any other '~' stays, so "a~nb"
								// is stored as a, line feed, b.
								StringBuilder pom_sb = new StringBuilder();

								for (int i = 0; i < combination.Length; i++)
								{
									char next_char;
									char curr_char = combination[i];

									if (i < combination.Length - 1)
									    next_char = combination[i + 1];
									else
									    next_char = ' ';

									if (curr_char == '~' && next_char == '~')
									{
										pom_sb.Append(curr_char);
										i++;
									}
									else if (curr_char == '~' && next_char == 'r')
									{
										pom_sb.Append('\r');
										i++;
									}
									else if (curr_char == '~' && next_char == 'n')
									{
										pom_sb.Append('\n');
										i++;
									}
									else if (curr_char == '~' && next_char == 't')
									{
										pom_sb.Append('\t');
										i++;
									}
									else
									{
										pom_sb.Append(curr_char);
									}
									
								}

								// The dictionary gets the translated text; the command text gets
								// only the name.
								cmd_parameters.Add(word_standard_constant, pom_sb.ToString());


								// Inside an open VAL.(...) the name joins that expression instead
								// of the command text.
								if (is_in_val_func_open)
								{
									val_combination += word_standard_constant;
								}
								else
								{
									word_str.Append(word_standard_constant);
								}

								quotation_mark_code = ' ';
								combination = "";

								// A literal that ends the script also ends the command.
								command_text_ready = this._AdtScriptReader.EndOfStream;
								// Skips the remaining routing, so the closing quote is never
								// written to the text.
								continue;

							}
						}
					}


					if (!quotation_mark_is_opened && !escape_is_opened)
					{

						// The first in string is mark -> all the followg characters need read, to mark last
						if (first_in_string_char == '"' || first_in_string_char == '\'')
						{

							// The opening quote itself is not written; the literal's name is
							// written when it closes.
							quotation_mark_code = first_in_string_char;
							quotation_mark_is_opened = true;

							// An 'N' just before the quote marks a national literal; the 'N'
							// itself is not removed from the text.
							if (char_1 != null && char_1 == 'N')
							{
								national_string_constant = true;
							}

							if (char_1 != null && char_1 == '$')
							{
								// Mark has '$' before -> cancel '$'  before mark -> test01/test01dtl13.dtl
								word_str.Length = word_str.Length - 1;
							}

							quotation_mark_closed_now = false;
							was_space_character = false;
							escape_is_opened = false;
							previous_char_is_minus = false;
							// Clears the buffer that will hold the literal body.
							combination = "";

							continue;

						}
					}

					if (quotation_mark_is_opened)
					{

						// With _string_constant_with_escape set, a backslash escapes the next
						// character: "\\" keeps one backslash, \" becomes ", and \' becomes two
						// single quotes. A backslash before any other character is kept with it,
						// so \n stays as backslash and n.
						if (this._string_constant_with_escape)
						{
							if (first_in_string_char == '\\' & escape_is_opened)
							{
								// Escape sequence is "\\"
								quotation_mark_closed_now = false;
								escape_is_opened = false;
							}
							else if (first_in_string_char == '"' & escape_is_opened)
							{
								// Escape sequence is "\""
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								combination = Left(combination, combination.Length - 1) + "\"";
							}
							else if (first_in_string_char == '\'' & escape_is_opened)
							{
								// Escape sequence is "\'"
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								combination = Left(combination, combination.Length - 1) + "''";
							}
							else if (first_in_string_char == '\\')
							{
								// Maybe escape sequence is found
								quotation_mark_closed_now = false;
								escape_is_opened = true;
								combination += first_in_string_char;
							}
							else if (first_in_string_char == '\'' & quotation_mark_closed_now)
							{
								// Escape sequence is ('')
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								combination += first_in_string_char;
							}
							else if (first_in_string_char == '\'')
							{
								// Maybe escape sequence is found
								escape_is_opened = false;
								quotation_mark_closed_now = true;
								combination += first_in_string_char;
							}
							else
							{
								// Standard character is found
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								combination += first_in_string_char;
							}

						}
						else
						{
							// Read next char an c. 'Answer'S :-)
							if (first_in_string_char == '\'' & quotation_mark_closed_now)
							{
								// Escape sequence is ('')
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								combination += first_in_string_char;
							}
							else if (first_in_string_char == '\'')
							{
								// Maybe escape sequence is found
								escape_is_opened = false;
								quotation_mark_closed_now = true;
								combination += first_in_string_char;
							}
							else
							{
								// Standard character is found
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								combination += first_in_string_char;
							}
						}

					}
					else if (is_in_val_func_open && first_in_string_char != ')')
					{
						val_combination += first_in_string_char;
					}
					else if (is_in_val_func_open && first_in_string_char == ')')
					{
						val_combination += first_in_string_char;
						is_in_val_func_open = false;
						is_in_bind_argument = false;
						quotation_mark_is_opened = false;
						quotation_mark_closed_now = false;
						escape_is_opened = false;
						was_space_character = false;
						previous_char_is_minus = false;

						// The finished expression is named Bin._cv plus the argument counter
						// zero-padded to m_symbol_size minus 3 digits; with m_symbol_size 7 the
						// first one is Bin._cv0001.
						m_argument_count++;
						word_standard_constant = "Bin._cv" + m_argument_count.ToString().PadLeft(this.m_symbol_size - 3, '0');
						// The stored value is the whole expression text, such as "VAL.(x)", with
						// any literals inside already replaced by names.
						cmd_parameters.Add(word_standard_constant, val_combination);
						word_str.Append(word_standard_constant);

						quotation_mark_code = ' ';
						val_combination = "";
						combination = "";
					}
					else if (is_in_bind_argument && combination.Equals("VAL.", StringComparison.OrdinalIgnoreCase))
					{
						is_in_val_func_open = true;
						combination += first_in_string_char;
						val_combination = combination;
						combination = "";

						// If the stream ends right after the opening character, the partial
						// expression is stored at once.
						if (char_0 == null)
						{
							m_argument_count++;
							word_standard_constant = "Bin._cv" + m_argument_count.ToString().PadLeft(this.m_symbol_size - 3, '0');
							cmd_parameters.Add(word_standard_constant, val_combination);
							word_str.Append(word_standard_constant);
						}
					}
					else
					{
						// After three name characters the bind argument goes on only for VAR. or
						// VAL.; otherwise ':' and the characters are written back as plain text.
						// For example, ":VIEW" collects "VIE", sees 'W' instead of '.', and writes
						// ":VIEW" unchanged.
						if (is_in_bind_argument && combination.Length == 3)
						{
							if (first_in_string_char != '.' || !combination.Equals("VAR", StringComparison.InvariantCultureIgnoreCase) && !combination.Equals("VAL", StringComparison.InvariantCultureIgnoreCase))
							{
								word_str.Append(":");
								word_str.Append(combination);
								word_str.Append(first_in_string_char);

								is_in_bind_argument = false;
								quotation_mark_is_opened = false;
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								was_space_character = false;
								previous_char_is_minus = false;
								combination = "";

								continue;
							}
						}

						// Name characters accumulate; at end of stream the argument is stored at
						// once and the command is completed.
						if (is_in_bind_argument && IsFirstCharForArgumentName(first_in_string_char))
						{
							combination += first_in_string_char;

							if (char_0 == null)
							{
								command_text_ready = true;
								m_argument_count++;
								word_standard_constant = "Bin._ca" + m_argument_count.ToString().PadLeft(this.m_symbol_size - 3, '0');
								cmd_parameters.Add(word_standard_constant, combination);
								word_str.Append(word_standard_constant);
							}
						}
						else if (is_in_bind_argument && !IsFirstCharForArgumentName(first_in_string_char))
						{
							is_in_bind_argument = false;
							quotation_mark_is_opened = false;
							quotation_mark_closed_now = false;
							escape_is_opened = false;
							was_space_character = false;
							previous_char_is_minus = false;

							m_argument_count++;
							word_standard_constant = "Bin._ca" + m_argument_count.ToString().PadLeft(this.m_symbol_size - 3, '0');
							cmd_parameters.Add(word_standard_constant, combination);
							word_str.Append(word_standard_constant);

							quotation_mark_code = ' ';
							combination = "";

							// The current character is processed again in the next cycle
							process_char_again = true;
						}
						else
						{
							// A ':' followed by V or v starts a bind argument. The ':' is not
							// written here; it returns to the text only when the three-character
							// test above rejects the name.
							if (first_in_string_char == ':' && char_0 != null && (char_0 == 'V' || char_0 == 'v'))
							{
								is_in_bind_argument = true;
								combination = "";

								continue;
							}

							// Closing ')' of "@(name)" in directive text.
							if (is_in_func_cv_ca_cu && first_in_string_char == ')')
							{
								is_in_func_cv_ca_cu = false;
								quotation_mark_is_opened = false;
								quotation_mark_closed_now = false;
								escape_is_opened = false;
								was_space_character = false;
								previous_char_is_minus = false;

								// When _skip_command is set, the reference is written back
								// unchanged.
								if (_skip_command)
								{
									word_str.Append("@(" + combination + ")");
								}
								else if (is_let_target)
								{
									var variable_name = "Var." + combination.ToLower();
									word_str.Append(variable_name);
									this._AdtEvalEng.DefineVar(variable_name, "VARIANT", false);
								}
								else if (this._AdtEvalEng.Globals.ContainsKey("Var." + combination))
								{
									string value = Expression.To_string(this._AdtEvalEng.Globals["Var." + combination]);
									if (value == null)
									{
										command_end_position_as_char = this._AdtScriptReader.akt_char_num;
										command_end_line_num = this._AdtScriptReader.akt_line_num;
										command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

										command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
										throw new GAdtInvalidArgumentException(-131996, 21300085, command, combination) { HardError = true };
									}
									word_str.Append(value);
								}
								else if (this._AdtEvalEng.Variables.ContainsKey("Var." + combination))
								{
									// When Variables holds Var.today or Var.now, the current date
									// (yyyy-MM-dd) or time (HH:mm:ss, 24-hour) is written instead
									// of the stored value.
									if (combination == "today")
									    word_str.Append(DateTime.Today.ToString("yyyy-MM-dd"));

									else if (combination == "now") 
									    word_str.Append(DateTime.Now.ToString("HH\\:mm\\:ss"));

									else
									{
										string value = Expression.To_string(this._AdtEvalEng.Variables["Var." + combination]);
										if (value == null)
										{
											command_end_position_as_char = this._AdtScriptReader.akt_char_num;
											command_end_line_num = this._AdtScriptReader.akt_line_num;
											command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

											command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
											throw new GAdtInvalidArgumentException(-131996, 21300086, command, combination) { HardError = true };
										}
										word_str.Append(value);
									}

								}
								else
								{
									command_end_position_as_char = this._AdtScriptReader.akt_char_num;
									command_end_line_num = this._AdtScriptReader.akt_line_num;
									command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

									command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
									throw new GAdtInvalidArgumentException(-131997, 21300087, command, combination) { HardError = true };
								}

								// Resets the name buffer once the reference is resolved.
								quotation_mark_code = ' ';
								combination = "";
							}
							else if (is_in_func_cv_ca_cu && !IsFirstCharForArgumentName(first_in_string_char))
							{
								command_end_position_as_char = this._AdtScriptReader.akt_char_num;
								command_end_line_num = this._AdtScriptReader.akt_line_num;
								command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

								command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
								throw new GAdtInvalidSyntaxException(-131995, 21300088, command, first_in_string_char.ToString());
							}
							else if (is_in_func_cv_ca_cu && IsFirstCharForArgumentName(first_in_string_char))
							{
								combination += first_in_string_char;

								// If the stream ends before ')', the partial name is stored as a
								// _cu parameter with the padded counter.
								if (char_0 == null)
								{

									m_argument_count++;
									// Unlike the other bind names, this one has no prefix before
									// "_cu".
									word_standard_constant = "_cu" + m_argument_count.ToString().PadLeft(this.m_symbol_size - 3, '0');
									cmd_parameters.Add(word_standard_constant, combination);

									word_str.Append(word_standard_constant);

								}

							}
							else
							{
								// "@(" starts a variable reference only in directive text; the '('
								// is consumed here, and neither character is written.
								if (command_part_type == GAdtCommand.CommandBaseTypeEnum.NONE && first_in_string_char == '@' && char_0 != null && char_0 == '(')
								{
									char_1 = first_in_string_char;
									first_in_string_char = this._AdtScriptReader.Read();
									char_0 = this._AdtScriptReader.Peek();
									is_in_func_cv_ca_cu = true;

									combination = "";
									previous_char_is_minus = false;

									continue;
								}

								// && binds tighter than ||. The command ends at ';' in
								// single-separator mode, at ";;" in double-separator mode, at a
								// line break for ENDIF, or at end of stream. In double-separator
								// mode a single ';' falls through and stays in the text. The
								// terminating ';' is never appended; any other last character of
								// the stream is.
								if (first_in_string_char == ';' && !double_separ_znak || first_in_string_char == ';' && double_separ_znak && char_0 != null && char_0 == ';' || (first_in_string_char == '\n' || first_in_string_char == '\r') && command_type == "ENDIF" || this._AdtScriptReader.EndOfStream)
								{
									command_text_ready = true;

									// Clears all reading states, so the checks after the loop find
									// no open literal or escape.
									is_in_val_func_open = false;
									is_in_bind_argument = false;
									quotation_mark_is_opened = false;
									quotation_mark_closed_now = false;
									escape_is_opened = false;
									was_space_character = false;
									previous_char_is_minus = false;

									// In double-separator mode the second ';' is consumed, so the
									// next command starts after it.
									if (first_in_string_char == ';' && double_separ_znak && char_0 != null && char_0 == ';' && !this._AdtScriptReader.EndOfStream)
									{
										char_1 = first_in_string_char;
										this._AdtScriptReader.Read();
									}
									else if (this._AdtScriptReader.EndOfStream && first_in_string_char != ';' && !char.IsWhiteSpace(first_in_string_char))
									{
										word_str.Append(first_in_string_char);
									}

									break;
								}

								// SQL text keeps every blank exactly as written, so spacing inside
								// statements is unchanged.
								if (command_part_type == GAdtCommand.CommandBaseTypeEnum.LINE)
								{
									if (first_in_string_char == ' ' || first_in_string_char == '\t')
									{
										word_str.Append(first_in_string_char);

										was_space_character = true;
										previous_char_is_minus = false;
										escape_is_opened = false;

										// // test_code\test01\test01atd15.atd
										// SELECT (" SELECT   cbytes  FROM  dumps WHERE container=? AND indexnum=1 " ; "lprsdefault.spm");
										continue;
									}
								}

								// In directive text a run of spaces and tabs becomes one space;
								// further blanks fall past the branches below and are dropped.
								// Line breaks are not treated as blanks and are written as
								// ordinary characters.
								if (first_in_string_char == ' ' || first_in_string_char == '\t')
								{
									if (!was_space_character)
									{
										word_str.Append(' ');

										was_space_character = true;
										previous_char_is_minus = false;
										escape_is_opened = false;

										continue;
									}
								}


								// Second '-' of a "--" comment inside the command text.
								if (first_in_string_char == '-' & previous_char_is_minus)
								{

									// this may be begin comment

									bool comment_is_separated = false;

									char_0 = this._AdtScriptReader.Peek();
									// A blank after "--" gives a Com._cp name and anything else
									// gives Com._cc; "--#" inside directive text is an error,
									// because one directive cannot start inside another.
									if (char_0 != null && (char_0 == ' ' || char_0 == '\t'))
									{
										comment_is_separated = true;
									}
									else if (command_part_type == GAdtCommand.CommandBaseTypeEnum.NONE && char_0 != null && char_0 == '#')
									{
										command_end_position_as_char = this._AdtScriptReader.akt_char_num;
										command_end_line_num = this._AdtScriptReader.akt_line_num;
										command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

										command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
										throw new GAdtInvalidSyntaxException(21370097, 21300196, command, word_str.ToString());
									}

									escape_is_opened = false;

									// Removes the first '-', which was already written as ordinary
									// text.
									word_str.Remove(word_str.Length - 1, 1);
									combination = "";

									// The comment text, without "--" and without the line break,
									// is collected up to the end of the line or stream.
									do
									{

										char_1 = first_in_string_char;
										first_in_string_char = this._AdtScriptReader.Read();

										if (first_in_string_char == '\n' || first_in_string_char == '\r')
										{
											break;
										}
										combination += first_in_string_char;
									}
									while (!this._AdtScriptReader.EndOfStream);


									// Comment names are numbered like literal names, from the
									// dictionary size plus one, but are padded to m_symbol_size
									// minus 3 digits.
									word_standard_constant_number = cmd_parameters.Count + 1;
									if (comment_is_separated)
									{
										word_standard_constant = "Com._cp" + word_standard_constant_number.ToString().PadLeft(this.m_symbol_size - 3, '0');
									}
									else
									{
										word_standard_constant = "Com._cc" + word_standard_constant_number.ToString().PadLeft(this.m_symbol_size - 3, '0');

									}
									cmd_parameters.Add(word_standard_constant, combination);

									word_str.Append(word_standard_constant);
									// The line break that ended the comment is kept after the
									// name, so the following text still starts on a new line. A
									// comment that ends the script ends the command.
									if (first_in_string_char == '\n' || first_in_string_char == '\r')
									{
										word_str.Append(first_in_string_char);
									}
									command_text_ready = this._AdtScriptReader.EndOfStream;

									is_in_val_func_open = false;
									is_in_bind_argument = false;
									quotation_mark_is_opened = false;
									quotation_mark_closed_now = false;
									escape_is_opened = false;
									was_space_character = false;
									previous_char_is_minus = false;

									continue;

								}
								else if (first_in_string_char == '-' && !previous_char_is_minus)
								{
									escape_is_opened = false;

									previous_char_is_minus = true;

									word_str.Append(first_in_string_char);

									was_space_character = false;

								}
								else if (first_in_string_char != ' ' && first_in_string_char != '\t')
								{

									previous_char_is_minus = false;

									// The first '=' ends the LET/SET target, so later "@(...)"
									// references are read instead of defined.
									if (is_let_target && first_in_string_char == '=')
									{
										// close constant witch used for creating sharad variable
										is_let_target = false;

									}

									// Ordinary characters, line breaks included, are written as
									// they are.
									word_str.Append(first_in_string_char);


									was_space_character = false;


									// A backslash outside a literal stops the next quote from
									// opening one, so \' in the text stays as two plain
									// characters.
									if (first_in_string_char == '\\')
									{
										// Escape sequence started -> next char need read
										escape_is_opened = true;
									}
									else
									{
										escape_is_opened = false;
									}

									// End-word checks apply only to directive text.
									if (command_part_type == GAdtCommand.CommandBaseTypeEnum.NONE)
									{

										// End command checking
										if (command_type == "CATCH" || command_type == "IF" || command_type == "ELSEIF" || command_type == "WHILE" || command_type == "ELSE")
										{
											// The end keyword is matched as a case-insensitive
											// suffix of the whole text, checked after each written
											// character. IF and ELSEIF end at THEN, WHILE at LOOP,
											// and CATCH at ')'. Literals are already replaced by
											// names, so a THEN inside quotes does not count. THEN
											// and LOOP count only as whole words, not inside a
											// name such as Var.ATHENS or Var.LOOPS. A digit before
											// them still ends the text, because a literal's name
											// ends in digits ('a'THEN).
											char pred_slovem = word_str.Length > 4 ? word_str[word_str.Length - 5] : ' ';
											// With a text of four characters or fewer, the
											// character before is taken as a blank, so "THEN" on
											// its own counts as a whole word.
											bool cele_slovo = !char.IsLetter(pred_slovem) && pred_slovem != '_' && pred_slovem != '.' && (char_0 == null || !IsFirstCharForArgumentName(char_0.Value));
											if (command_type == "CATCH" && word_str.EndsWith(")", StringComparison.InvariantCultureIgnoreCase) || command_type == "IF" && cele_slovo && word_str.EndsWith("THEN", StringComparison.InvariantCultureIgnoreCase) || command_type == "ELSEIF" && cele_slovo && word_str.EndsWith("THEN", StringComparison.InvariantCultureIgnoreCase) || command_type == "WHILE" && cele_slovo && word_str.EndsWith("LOOP", StringComparison.InvariantCultureIgnoreCase) || command_type == "ELSE")
											{

												// The end word stays in the text; the character
												// after it is left unread for the next command.
												command_text_ready = true;
												is_in_val_func_open = false;
												is_in_bind_argument = false;
												quotation_mark_is_opened = false;
												quotation_mark_closed_now = false;
												escape_is_opened = false;
												was_space_character = false;

												break;
											}
										}
									}

								}

							}

						}

					}
				}


				// Every break above clears the literal and escape flags, so any flag still set
				// means the stream ended inside a literal, a pending quote or an escape. Each case
				// raises its own syntax error.
				if (quotation_mark_is_opened)
				{
					command_end_position_as_char = this._AdtScriptReader.akt_char_num;
					command_end_line_num = this._AdtScriptReader.akt_line_num;
					command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

					command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
					throw new GAdtInvalidSyntaxException(21370004, 21300101, command);
				}

				if (quotation_mark_closed_now)
				{
					command_end_position_as_char = this._AdtScriptReader.akt_char_num;
					command_end_line_num = this._AdtScriptReader.akt_line_num;
					command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

					command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
					throw new GAdtInvalidSyntaxException(21370005, 21300102, command);
				}
				else if (escape_is_opened)
				{
					command_end_position_as_char = this._AdtScriptReader.akt_char_num;
					command_end_line_num = this._AdtScriptReader.akt_line_num;
					command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

					command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
					throw new GAdtInvalidSyntaxException(21370006, 21300103, command);
				}

				// When the stream has ended and no text was collected, command stays null and null
				// is returned. Otherwise, text that was never marked complete is an
				// unterminated-command error.
				if (!this._AdtScriptReader.EndOfStream || word_str.Length != 0)
				{
					if (!command_text_ready)
					{
						command_end_position_as_char = this._AdtScriptReader.akt_char_num;
						command_end_line_num = this._AdtScriptReader.akt_line_num;
						command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

						command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
						throw new GAdtInvalidSyntaxException(21370003, 21300100, command);
					}
					else
					{

						command_end_position_as_char = this._AdtScriptReader.akt_char_num;
						command_end_line_num = this._AdtScriptReader.akt_line_num;
						command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

						// The finished command carries NONE or LINE as its base type, while every
						// error path above uses DOUBLE_LINE.
						command = new GAdtCommand(command_part_type, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);

					}



				}


			}
			catch (GAdtException ex)
			{

				// Exceptions raised without a command, such as those for REPEAT, FREPEAT or a
				// stray '-', get one built from the text and positions reached, so callers see
				// where reading stopped.
				if (ex.AdtCommand == null)
				{

					command_end_position_as_char = this._AdtScriptReader.akt_char_num;
					command_end_line_num = this._AdtScriptReader.akt_line_num;
					command_end_line_position_as_char = this._AdtScriptReader.akt_line_char_num;

					command = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.DOUBLE_LINE, command_type, word_str.ToString(), this._AdtScriptReader.command_text_orig.ToString(), this.script_name, this.script_stack, command_start_position_as_byte, command_start_position_as_byte_peek, this.stream_end_position, command_start_position_as_char, command_end_position_as_char, command_start_line_num, command_end_line_num, command_start_line_position_as_char, command_end_line_position_as_char, cmd_parameters);
					ex.AdtCommand = command;
				}

				throw ex;

			}

			// Null when the stream held no further command text.
			return command;
		}

	}
}
