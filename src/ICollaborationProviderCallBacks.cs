namespace SourceControl
{
    /// <summary>
    /// Conversions the studio performs for the provider between its configuration files and XML.
    /// </summary>
    public interface ICollaborationProviderCallBacks
    {
        bool GenerateXMLFromConfig(string pszConfigFile, string pszXMLFile);
        bool GenerateConfigFromXML(string pszXMLFile, string pszConfigFile);
    }
}
