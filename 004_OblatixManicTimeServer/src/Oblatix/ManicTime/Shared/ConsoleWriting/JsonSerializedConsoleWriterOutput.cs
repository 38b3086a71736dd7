/*
 * Writes output and error entries to standard output as one JSON object per line, with the entry
 * type under t and the text under m. Pieces written with no line ending collect in a shared buffer
 * and are sent together on the next standard ending, and a lock guards that buffer across threads.
 * Entries of any other type are ignored.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                if (entryType == ConsoleWriterEntryType.Output || entryType == ConsoleWriterEntryType.Error)
                {
                    // Output and error pieces share one buffer, so unterminated output followed by
                    // an error line is emitted as a single entry typed as the error.
                    _continueOutputBuffer.Append(entry);
                    switch (lineEnding)
                    {
                        case ConsoleLineEnding.Standard:
                            Console.WriteLine(JsonConvert.SerializeObject(new
                            {
                                t = entryType.ToString(),
                                m = _continueOutputBuffer.ToString()
                            }));
                            _continueOutputBuffer.Clear();
                            break;
                        case ConsoleLineEnding.None:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                    }

                }
            }
        }
    }
}
