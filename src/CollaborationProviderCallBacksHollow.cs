/*
 * Implements ICollaborationProviderCallBacks with two conversion methods that do no work and
 * return false, reporting failure for whatever file names they are given.
 */
using System.Security;
using System.Windows.Forms;
namespace SourceControl
{
    public class CollaborationProviderCallBacksHollow : ICollaborationProviderCallBacks
    {
        public bool GenerateXMLFromConfig(string pszConfigFile, string pszXMLFile)
        {
            return false;
        }

        public bool GenerateConfigFromXML(string pszXMLFile, string pszConfigFile)
        {
            return false;
        }

        public CollaborationProviderCallBacksHollow()
        {
            
        }

    }
}
