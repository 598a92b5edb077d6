namespace ModernWakeup.App;

/// <summary>
/// A UI language. ToString gives the language's own name, which the language drop-down shows. A
/// class rather than a record, since net48 lacks IsExternalInit.
/// </summary>
public sealed class Language {
    public Language(string code, string name) {
        Code = code;
        Name = name;
    }

    /// <summary>The code that names its dictionary, Strings/{Code}.xaml, and that is remembered.</summary>
    public string Code { get; }

    public string Name { get; }

    public override string ToString() => Name;
}
