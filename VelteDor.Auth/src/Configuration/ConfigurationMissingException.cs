namespace VelteDor.Auth.Configuration;

/// <summary>Raised when a required deployment value is missing or unreadable</summary>
public sealed class ConfigurationMissingException : Exception
{
    public ConfigurationMissingException(string message) : base(message) { }
}
