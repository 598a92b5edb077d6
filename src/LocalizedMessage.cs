using System;

namespace ModernWakeup.App;

/// <summary>
/// A message kept as its key and arguments, so that ToString formats it again in the language
/// current at that moment. An Exception argument is shown by its Message.
/// </summary>
public sealed class LocalizedMessage {
    private readonly RS _key;
    private readonly object[] _args;

    public LocalizedMessage(RS key, params object[] args) {
        _key = key;
        _args = args;
    }

    public override string ToString() => Text.Format(_key,
        Array.ConvertAll(_args, arg => arg is Exception exception ? exception.Message : arg));
}
