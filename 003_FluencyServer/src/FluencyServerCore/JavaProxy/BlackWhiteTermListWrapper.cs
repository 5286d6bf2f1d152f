using Fluency.Enterprise;
using System.Xml.Serialization;
using WelneDex;

namespace FluencyServerCore.JavaProxy
{
    /// <summary>
    /// Class to wrap a list of blacklist / whitelist terms in a list hat can be linked to the Java XMLSerializer to work
    /// </summary>
    public class BlackWhiteTermListWrapper : JavaXmlListWrapper<BlackWhiteTerm>
    {

    }
}
