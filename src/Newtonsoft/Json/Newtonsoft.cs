using System;

namespace Newtonsoft.Json
{
    public enum ConstructorHandling
    {
        Default,
        AllowNonPublicDefaultConstructor
    }
    public enum DateFormatHandling
    {
        IsoDateFormat,
        MicrosoftDateFormat
    }
    public enum DateParseHandling
    {
        None,
        DateTime,
        DateTimeOffset
    }
    public enum DateTimeZoneHandling
    {
        Local,
        Utc,
        Unspecified,
        RoundtripKind
    }
    /// <summary>
    /// Bit flags: IgnoreAndPopulate equals 3 (Ignore | Populate), so test single bits rather than
    /// comparing whole values.
    /// </summary>
    [Flags]
    public enum DefaultValueHandling
    {
        Include = 0,
        Ignore = 1,
        Populate = 2,
        IgnoreAndPopulate = Populate | Ignore
    }
    public enum FloatFormatHandling
    { 
      String, 
      Symbol, 
      DefaultValue
    }
    public enum FloatParseHandling
    { 
      Double, 
      Decimal
    }
    public enum Formatting
    { 
      None, 
      Indented
    }

    /// <summary>
    /// Rent can return an array longer than minimumLength; hand it back with Return once done.
    /// </summary>
    public interface IArrayPool<T>
    {
        T[] Rent(int minimumLength);

        void Return(T[] array);
    }
    public interface IJsonLineInfo
    {
        /// <summary>
        /// When this is false, LineNumber and LinePosition carry no position.
        /// </summary>
        bool HasLineInfo();

        int LineNumber { get; }

        int LinePosition { get; }
    }
    enum JsonContainerType
    {
        None,
        Object,
        Array,
        Constructor
    }
}
