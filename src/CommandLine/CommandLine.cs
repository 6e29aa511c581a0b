using System.Runtime.InteropServices;

namespace CommandLine
{
    /// <summary>
    /// Represents the outcome of <see cref="CommandLine.Parser.ParseArguments"/> operation.
    /// </summary>
    [ComVisible(true)]
    public enum ParserResultType
    {
        /// <summary>
        /// The command line arguments has been successfully mapped to the supplied type.
        /// </summary>
        Parsed = 0,
        /// <summary>
        /// The command line arguments could neither be mapped nor bound.
        /// </summary>
        NotParsed,
    }
    /// <summary>
    /// Describes an error resulting from <see cref="CommandLine.Parser.ParseArguments"/> and it can't be mapped to the supplied type.
    /// </summary>
    [ComVisible(true)]
    public enum ErrorType
    {
        /// <summary>
        /// A bad format has been supplied as argument.
        /// </summary>
        BadFormatTokenError = 0,
        /// <summary>
        /// A value option is missing its value.
        /// </summary>
        MissingValueOptionError,
        /// <summary>
        /// An unknown option has been supplied.
        /// </summary>
        UnknownOptionError,
        /// <summary>
        /// A required option has not been supplied.
        /// </summary>
        MissingRequiredOptionError,
        /// <summary>
        /// A set of mutually exclusive properties are assigned a value.
        /// </summary>
        MutuallyExclusiveSetError,
        /// <summary>
        /// A value is not compatible with destination property type.
        /// </summary>
        BadFormatConversionError,
        /// <summary>
        /// A sequence option has an index out of range.
        /// </summary>
        SequenceOutOfRangeError,
        /// <summary>
        /// Repeated option has been found on the command line.
        /// </summary>
        RepeatedOptionError,
        /// <summary>
        /// No verb has been selected.
        /// </summary>
        NoVerbSelectedError,
        /// <summary>
        /// Bad verb selected.
        /// </summary>
        BadVerbSelectedError,
        /// <summary>
        /// Help Option has been requested. Also returned by <see cref="CommandLine.Parser"/>Default<see cref="CommandLine.Parser.ParseArguments(string[],object[])"/>.
        /// </summary>
        HelpRequestedError,
        /// <summary>
        /// Help Verb Option has been requested. Also returned by <see cref="CommandLine.Parser"/>Default<see cref="CommandLine.Parser.ParseArguments(string[],object[])"/>.
        /// </summary>
        HelpVerbRequestedError,
        /// <summary>
        /// Version Option has been requested. Also returned by <see cref="CommandLine.Parser"/>Default<see cref="CommandLine.Parser.ParseArguments(string[],object[])"/>.
        /// </summary>
        VersionRequestedError,
        /// <summary>
        /// When mapping arguments to a property type, a SetValue exception has been occurred. This normally happens when properties are immutable and arguments has been bound. The exception message is also included.
        /// </summary>
        SetValueExceptionError,
        /// <summary>
        /// CommandLine.Core.InstanceBuilder invalid configuration error.
        /// </summary>
        InvalidAttributeConfigurationError,
        /// <summary>
        /// Required option from group not present.
        /// </summary>
        MissingGroupOptionError,
        /// <summary>
        /// Multiple options from group found in command line.
        /// </summary>
        GroupOptionAmbiguityError,
        /// <summary>
        /// Multiple verbs have markedas default.
        /// </summary>
        MultipleDefaultVerbsError
    }
}

namespace CommandLine.Core
{
    /// <summary>
    /// Options are matched by name, values by position.
    /// </summary>
    enum SpecificationType
    {
        Option,
        Value
    }

    /// <summary>
    /// Switch takes no value, Scalar one, and Sequence several.
    /// </summary>
    enum TargetType
    {
        Switch,
        Scalar,
        Sequence
    }

    /// <summary>
    /// Boolean options are reported apart because they take no value, so the next token is not
    /// consumed as their argument.
    /// </summary>
    enum NameLookupResult
    {
        NoOptionFound,
        BooleanOptionFound,
        OtherOptionFound
    }

    /// <summary>
    /// Each token is either an option name or a value.
    /// </summary>
    enum TokenType
    {
        Name,
        Value
    }
}

namespace CommandLine.Text
{
    /// <summary>
    /// Represents the pattern that allow efficient help documentation sorting.
    /// </summary>
    [ComVisible(true)]
    public struct ComparableOption
    {
        /// <summary>
        /// Option 'Required' property.
        /// </summary>
        public bool Required;
        /// <summary>
        /// Option can be supplied by name because is decorated by OptionAttribute.
        /// </summary>
        public bool IsOption;
        /// <summary>
        /// Option can be supplied by position because is decorated by ValueOptionAttribute.
        /// </summary>
        public bool IsValue;
        /// <summary>
        /// Option long name.
        /// </summary>
        public string LongName;
        /// <summary>
        /// Option short name.
        /// </summary>
        public string ShortName;
        /// <summary>
        /// Option zero-based index (while positioning).
        /// </summary>
        public int Index;
    }
}
