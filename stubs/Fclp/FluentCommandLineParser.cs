// Stand-in for the FluentCommandLineParser library (namespace Fclp), which no registry here serves:
// a small real parser of the calls the program makes. Options are given as -x or --Name; a bool
// alone means true or takes true/false; a list takes the values up to the next option.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Fclp
{
    public interface ICommandLineOption
    {
        char ShortName { get; }
        string LongName { get; }
        string Description { get; }
        bool IsRequired { get; }
    }

    public interface ICommandLineOptionFluent<T>
    {
        ICommandLineOptionFluent<T> Callback(Action<T> pCallback);
        ICommandLineOptionFluent<T> SetDefault(T pValue);
        ICommandLineOptionFluent<T> Required();
        ICommandLineOptionFluent<T> WithDescription(string pDescription);
    }

    internal abstract class ParsedOption : ICommandLineOption
    {
        public char ShortName { get; protected set; }
        public string LongName { get; protected set; }
        public string Description { get; protected set; }
        public bool IsRequired { get; protected set; }

        /// <summary>Hands the given values (or, when absent, the default) to the callback; returns an error or null.</summary>
        internal abstract string Bind(List<string> pValues);

        internal abstract void BindDefault();

        internal string Names => "-" + ShortName + ", --" + LongName;
    }

    internal class CommandLineOption<T> : ParsedOption, ICommandLineOptionFluent<T>
    {
        private Action<T> _callback = v => { };
        private bool _hasDefault;
        private T _default;

        internal CommandLineOption(char pShortName, string pLongName)
        {
            ShortName = pShortName;
            LongName = pLongName;
        }

        public ICommandLineOptionFluent<T> Callback(Action<T> pCallback) { _callback = pCallback; return this; }
        public ICommandLineOptionFluent<T> SetDefault(T pValue) { _default = pValue; _hasDefault = true; return this; }
        public ICommandLineOptionFluent<T> Required() { IsRequired = true; return this; }
        public ICommandLineOptionFluent<T> WithDescription(string pDescription) { Description = pDescription; return this; }

        internal override void BindDefault()
        {
            if (_hasDefault) _callback(_default);
        }

        internal override string Bind(List<string> pValues)
        {
            object value;
            if (typeof(T) == typeof(List<string>))
            {
                if (pValues.Count == 0) return "Option " + Names + " needs at least one value";
                value = new List<string>(pValues);
            }
            else if (typeof(T) == typeof(bool) && pValues.Count == 0)
            {
                value = true;
            }
            else if (pValues.Count != 1)
            {
                return "Option " + Names + " takes one value, given " + pValues.Count;
            }
            else if (typeof(T) == typeof(bool))
            {
                if (!bool.TryParse(pValues[0], out var flag)) return "Option " + Names + " takes true or false, not '" + pValues[0] + "'";
                value = flag;
            }
            else if (typeof(T) == typeof(int))
            {
                if (!int.TryParse(pValues[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    return "Option " + Names + " takes a whole number, not '" + pValues[0] + "'";
                value = number;
            }
            else
            {
                value = pValues[0];
            }
            _callback((T)value);
            return null;
        }
    }

    public class HelpCommandLineOption
    {
        private Action<string> _callback = s => { };

        public HelpCommandLineOption Callback(Action<string> pCallback)
        {
            _callback = pCallback;
            return this;
        }

        /// <summary>Hands the list of options with their descriptions to the callback as text.</summary>
        public void ShowHelp(IEnumerable<ICommandLineOption> pOptions)
        {
            var text = new StringBuilder();
            foreach (var option in pOptions)
            {
                text.AppendLine($"\t-{option.ShortName}, --{option.LongName}{(option.IsRequired ? " (required)" : "")}\t{option.Description}");
            }
            _callback(text.ToString());
        }
    }

    public class CommandLineParserResult
    {
        public bool HasErrors => Errors.Count > 0;
        public string ErrorText => string.Join(Environment.NewLine, Errors);
        internal List<string> Errors { get; } = new List<string>();
    }

    public class FluentCommandLineParser
    {
        private readonly List<ParsedOption> _options = new List<ParsedOption>();

        public IEnumerable<ICommandLineOption> Options => _options;

        public HelpCommandLineOption HelpOption { get; } = new HelpCommandLineOption();

        public ICommandLineOptionFluent<T> Setup<T>(char pShortName, string pLongName)
        {
            var option = new CommandLineOption<T>(pShortName, pLongName);
            _options.Add(option);
            return option;
        }

        /// <summary>The help option is shown by the caller through HelpOption.ShowHelp.</summary>
        public HelpCommandLineOption SetupHelp(params string[] pNames)
        {
            // The given names are ignored and no help option is registered, so Parse reports -? or
            // --help as an unknown option; the real library sets these names up to trigger the
            // help callback when Parse finds them.
            return HelpOption;
        }

        public CommandLineParserResult Parse(string[] pArgs)
        {
            var result = new CommandLineParserResult();
            var given = new Dictionary<ParsedOption, List<string>>();
            List<string> values = null;
            foreach (string arg in pArgs)
            {
                if (arg.Length > 1 && arg[0] == '-' && !char.IsDigit(arg[1]))
                {
                    string name = arg.TrimStart('-');
                    var option = arg.StartsWith("--")
                        ? _options.FirstOrDefault(o => o.LongName == name)
                        : _options.FirstOrDefault(o => name.Length == 1 && o.ShortName == name[0]);
                    if (option == null)
                    {
                        result.Errors.Add("Unknown option " + arg);
                        values = new List<string>();
                        continue;
                    }
                    values = new List<string>();
                    given[option] = values;
                }
                else if (values != null)
                {
                    values.Add(arg);
                }
                else
                {
                    result.Errors.Add("Value '" + arg + "' follows no option");
                }
            }

            foreach (var option in _options)
            {
                if (given.TryGetValue(option, out var optionValues))
                {
                    string error = option.Bind(optionValues);
                    if (error != null) result.Errors.Add(error);
                }
                else if (option.IsRequired)
                {
                    result.Errors.Add("Missing required option " + option.Names);
                }
                else
                {
                    option.BindDefault();
                }
            }
            return result;
        }
    }
}
