/*
 * Reads the agent endpoint and registration key from a plist-style XML file named config.plist,
 * located in the folder of the running assembly, when the object is constructed. If either value
 * is absent or empty, it throws AgentConfigurationException, so a constructed instance always has
 * both values set.
 */
using ValleTra.Exceptions;
using System.IO;
using System.Reflection;
using System.Xml;

namespace ValleTra.Configuration;

public class ConfigurationHelper {
    private string InstallDirectory {
        get {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }

    public string Endpoint { get; private set; }
    public string RegistrationKey { get; private set; }

    public ConfigurationHelper() {
        XmlDocument doc = new XmlDocument();
        string configPath = Path.Combine(InstallDirectory, "config.plist");
        doc.Load(configPath);

        XmlNode? dict = doc.SelectSingleNode("/plist/dict");
        if (dict is not null) {
            // Reads children of the dict in pairs, as a key element followed by its value element.
            // Unknown keys are skipped, and a repeated key overwrites the earlier value.
            for (int i = 0; i < dict.ChildNodes.Count; i += 2) {
                XmlNode keyNode = dict.ChildNodes[i];
                XmlNode valueNode = dict.ChildNodes[i + 1];
                if (keyNode.InnerText == "agentEndpoint")
                    Endpoint = valueNode.InnerText;
                else if (keyNode.InnerText == "registrationKey")
                    RegistrationKey = valueNode.InnerText;
            }
        }

        // These checks also cover a file with no /plist/dict node, because both properties then
        // stay null.
        if (string.IsNullOrEmpty(Endpoint))
            throw new AgentConfigurationException("Configuration file is missing Endpoint.");
        if (string.IsNullOrEmpty(RegistrationKey))
            throw new AgentConfigurationException("Configuration file is missing RegistrationKey.");
    }

}
