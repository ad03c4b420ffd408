namespace ValleTra.Exceptions
{
    /// <summary>
    /// The agent's secret is missing from the Windows Credential Manager.
    /// </summary>
    public class AgentSecretException : Exception
    {
        public AgentSecretException(string message) : base(message) { }
    }

    /// <summary>
    /// config.plist lacks a value the agent needs.
    /// </summary>
    public class AgentConfigurationException : Exception
    {
        public AgentConfigurationException(string message) : base(message) { }
    }
}
