/*
 * Sends whole string messages between two processes over a reader and writer that exchange lines.
 * The pair is either the pointer-backed MYReader/MYWriter or a child process's redirected standard
 * streams. The sender swaps newlines for a token, splits the text into chunks, waits for a
 * handshake line after each chunk and then sends an end token. The receiver joins the chunks,
 * answers each with a handshake, and stops at the end token or at end of stream. Every overload
 * shares the static reader and writer.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.IO;
using System;

namespace TalreTec.CodeEnchanter.Common
{
    public static class IOI
    {
        /// <summary>
        /// Size of the shared memory block. After MYWriter.Offset's 3 header bytes, it leaves 4096
        /// bytes for the payload.
        /// </summary>
        public const int PtrSize = 4099;
        /// <summary>
        /// Chunk length in characters. As UTF-16, 1024 characters take 2048 bytes, which fits in
        /// the 4096-byte payload.
        /// </summary>
        private const int bufferSize = 1024;
        private static TextWriter writer;
        private static TextReader reader;
        private static bool IsInitialized = true;
        public static void Initialize(IntPtr inPtr, IntPtr outPtr)
        {
            // If either pointer is zero, IOI switches to console mode: Write prints the text and
            // Read returns an empty string.
            IsInitialized = inPtr != IntPtr.Zero && outPtr != IntPtr.Zero;

            Initialize(new MYReader(inPtr), new MYWriter(outPtr));
        }

        public static void Initialize(TextReader reader, TextWriter writer)
        {
            // The previous pair is closed before it is replaced. IsInitialized is left unchanged
            // here.
            if (IOI.reader != null)
                IOI.reader.Close();
            if (IOI.writer != null)
                IOI.writer.Close();

            IOI.reader = reader;
            IOI.writer = writer;
        }

        public static void Write(string s)
        {
            Write(s, reader, writer);
        }

        public static void Write(string s, Process p)
        {
            // With a process, this side reads the child's standard output and writes its standard
            // input, so it talks to that child instead of the shared pair.
            if (p != null)
                Write(s, p.StandardOutput, p.StandardInput);
            else
                Write(s);
        }

        public static void Write(string s, TextReader reader, TextWriter writer)
        {
            // Just display the string if IOI is not initialized.
            if (!IsInitialized)
                Console.WriteLine(s);

            if (!IsInitialized)
                return;

            // A null reader or writer falls back to the shared pair.
            if (reader == null)
                reader = IOI.reader;
            if (writer == null)
                writer = IOI.writer;

            if (s == null) s = string.Empty;

            // A newline inside the text would split it into extra lines at the receiver. Read
            // restores the newlines.
            s = s.Replace(Environment.NewLine, CommonStrings.IOI_Newline);

            // Example: a 2500-character string goes out as chunks of 1024, 1024 and 452, and each
            // one must be acknowledged. A 1023-character string goes out as one line.
            if (s.Length < bufferSize)
            {
                writer.WriteLine(s);
                writer.Flush();

                if (reader.ReadLine() != CommonStrings.IOI_HandShake)
                    ELogger.Log(ELogger.Level.Error, "IOI_HandShake error (1)");
            }
            else
            {
                for (int i = 0; i < s.Length; i += bufferSize)
                {
                    int l = Math.Min(s.Length - i, bufferSize);
                    writer.WriteLine(s.Substring(i, l));
                    writer.Flush();

                    if (reader.ReadLine() != CommonStrings.IOI_HandShake)
                        ELogger.Log(ELogger.Level.Error, "IOI_HandShake error (2)");
                }
            }

            // The end line is not acknowledged: Read breaks on it without replying.
            writer.WriteLine(CommonStrings.IOI_End);
            writer.Flush();
        }

        public static string Read(Process p)
        {
            if (p != null)
                return Read(p.StandardOutput, p.StandardInput);
            else
                return Read();
        }

        public static string Read()
        {
            return Read(reader, writer);
        }

        public static string Read(TextReader reader, TextWriter writer)
        {
            // Return empty string if IOI is not initialized.
            if (!IsInitialized)
                return string.Empty;

            if (reader == null)
                reader = IOI.reader;
            if (writer == null)
                writer = IOI.writer;

            var sb = new System.Text.StringBuilder();
            while (true)
            {
                string input = reader.ReadLine();

				// Check if this is a Log!
                if (input == CommonStrings.LogStart)
                {
                    // Acknowledges the LogStart line. The sender then sends its end line, which
                    // needs no reply.
                    writer.WriteLine(CommonStrings.IOI_HandShake);
                    writer.Flush();

                    if (reader.ReadLine() != CommonStrings.IOI_End)
                        ELogger.Log(ELogger.Level.Error, "IOI_End error");

                    // A log arrives as two nested messages, each read by recursing into this
                    // method. The first is the level as integer text, parsed with int.Parse; the
                    // second is the message. After logging, the loop resumes with the outer
                    // message.
                    input = Read(reader, writer);
                    var level = (ELogger.Level)int.Parse(input);
					input = Read(reader, writer);

					ELogger.Log(level, input);
				}
                else if (input == CommonStrings.IOI_End || input == null) // null: the peer closed its end
                {
                    break;
                }
                else
                {
                	// Chunks are joined with no separator, because Write added none when it split
                	// the text.
                	sb.Append(input);

				    writer.WriteLine(CommonStrings.IOI_HandShake);
				    writer.Flush();
                }

            }

            // Any handshake token found in the data is logged as a warning and then removed below.
            if ( sb.ToString().Contains(CommonStrings.IOI_HandShake) )
                ELogger.Log(ELogger.Level.Warning, "IOI_HandShake leak");

            return sb.ToString().Replace(CommonStrings.IOI_Newline, Environment.NewLine)
                .Replace(CommonStrings.IOI_HandShake, "");
        }

        /// <summary>
        /// Makes the MYReader/MYWriter waits stop: the reader returns IOI_End, so Read finishes,
        /// and the writer drops lines. The shared pair must be MYReader/MYWriter, or the cast
        /// throws. RestoreInterrupt clears both flags.
        /// </summary>
        public static void Interrupt()
        {
            ((MYReader)reader).IsInterrupted = true;
            ((MYWriter)writer).IsInterrupted = true;
        }

        public static void RestoreInterrupt()
        {
            ((MYReader)reader).IsInterrupted = false;
            ((MYWriter)writer).IsInterrupted = false;
        }

		/// <summary>
		/// Reports only the reader's flag.
		/// </summary>
		public static bool IsInterrupted
		{ 
			get { return ((MYReader)reader).IsInterrupted; } 
		}
	}
}
