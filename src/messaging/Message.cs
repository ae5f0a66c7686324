/*
 * Parses a space-separated text command into a lowercased header and its arguments, or builds one
 * from given parts, and joins it back with single spaces; the byte constructors decode first and
 * reuse the text parser.
 */
using System;
using System.Text;

namespace talratec.rdaa.messaging
{
	public class Message
	{
		public String Header { get; private set; }
		public String[] Arguments { get; private set; }

		public Message(String message)
		{
			// Runs of spaces collapse, so "PING  a b" gives header "ping" and arguments ["a","b"];
			// text with no non-space characters leaves no parts, and parts[0] throws.
			String[] parts = message.Split(" ", StringSplitOptions.RemoveEmptyEntries);
			parts[0] = parts[0].ToLowerInvariant();
			Header = parts[0];
			Arguments = new string[parts.Length - 1];
			Array.Copy(parts, 1, Arguments, 0, parts.Length - 1);
		}

		public Message(String header, params String[] arguments)
		{
			// The header is kept as given, not lowercased as in the parsing constructor.
			Header = header;
			Arguments = new String[arguments.Length];
			Array.Copy(arguments, Arguments, arguments.Length);
		}

		public String ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.AppendFormat("{0}", Header);
			foreach (var arg in Arguments)
				builder.AppendFormat(" {0}", arg);

			return builder.ToString();
		}

		public Message(byte[] message, Encoding encoding) : this(encoding.GetString(message))
		{
		}

		public Message(byte[] message, int index, int count, Encoding encoding) : this(encoding.GetString(message, index, count))
		{
		}
	}
}
