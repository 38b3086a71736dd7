/*
 * Describes one recognized command-line switch: its literal name, and whether the argument after
 * it is taken as its value.
 */
namespace Oblatix.ManicTime.Server.Host.CommandLineParser
{
    public class CommandLineParameter
    {
        public string Name { get; }
        public bool HasValue { get; }

        public CommandLineParameter(string name, bool hasValue)
        {
            Name = name;
            HasValue = hasValue;
        }
    }
}
