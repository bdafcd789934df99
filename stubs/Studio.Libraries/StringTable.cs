// Stand-in for the studio's string table (Studio.Libraries), which cannot be had: the 13 texts the
// provider reads, in plain English.
namespace Studio.Libraries
{
    public static class StringTable
    {
        public static string AssemblyNotFoundNoParameter { get { return "The Team Foundation client assembly was not found."; } }
        public static string DisconnectedFromServer { get { return "Disconnected from the server."; } }
        public static string AuthenticatedToServer { get { return "Authenticated to the server."; } }
        public static string AuthenticatedButUnmapped { get { return "Authenticated, but the workspace is not mapped."; } }
        public static string ConnectedAndMapped { get { return "Connected and mapped."; } }
        public static string ProjectNotAdded { get { return "The project is not added to source control."; } }
        public static string UnknownStatus { get { return "Unknown status."; } }
        public static string AssemblyNotFound { get { return "The assembly {0} was not found."; } }
        public static string DefaultDialogTitle { get { return "Source Control"; } }
        public static string Warnning { get { return "Warning:"; } }
        public static string CreatingMappingError { get { return "Could not map {0} to {1}."; } }
        public static string ConnectingServerError { get { return "Could not connect to {0}. "; } }
        public static string InvalidServerConfiguration { get { return "The server configuration is not valid. "; } }
    }
}
