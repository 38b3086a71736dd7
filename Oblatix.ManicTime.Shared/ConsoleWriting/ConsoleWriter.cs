namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
	Output,
	Error,
}

public enum ConsoleLineEnding
{
	None,
	Standard,
}

public interface IConsoleWriterOutput
{
	void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

public static class ConsoleWriter
{
	/// <summary>
	/// Can be replaced. The default writes to the console in color.
	/// </summary>
	public static IConsoleWriterOutput Output { get; set; } = new ColoredConsoleWriterOutput();

	public static void Info(string message) => Write(ConsoleWriterEntryType.Output, message, null);

	public static void Success(string message) => Write(ConsoleWriterEntryType.Output, message, ConsoleColor.Green);

	public static void Error(string message) => Write(ConsoleWriterEntryType.Error, message, ConsoleColor.Red);

	private static void Write(ConsoleWriterEntryType entryType, string message, ConsoleColor? color)
	{
		// Only the colored output receives a color. Any other output gets the text alone. Every
		// call ends the line.
		if (Output is ColoredConsoleWriterOutput colored)
		{
			colored.Write(entryType, message, ConsoleLineEnding.Standard, color);
			return;
		}
		Output.Write(entryType, message, ConsoleLineEnding.Standard);
	}

	private class ColoredConsoleWriterOutput : IConsoleWriterOutput
	{
		public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding) => Write(entryType, entry, lineEnding, null);

		public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding, ConsoleColor? color)
		{
			// Setting the color, writing and resetting happen under one lock, so concurrent writes
			// do not take on each other's color.
			lock (this)
			{
				// Errors go to standard error, everything else to standard output.
				var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
				if (color != null)
				{
					Console.ForegroundColor = color.Value;
				}
				writer.Write(lineEnding == ConsoleLineEnding.Standard ? entry + Environment.NewLine : entry);
				if (color != null)
				{
					Console.ResetColor();
				}
			}
		}
	}
}
