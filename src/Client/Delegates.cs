using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Opc.Ua;
using Opc.Ua.Client;
using System.Security.Policy;
using System.Security.Cryptography;
using CYVIVEX.Interface.Module.OPCUA.Configuration;

namespace CYVIVEX.Interface.Module.OPCUA.Client
{
    /// <summary>
    /// event to react on certificate validation
    /// </summary>
    /// <param name="validator"></param>
    /// <param name="e"></param>
    public delegate void CertificateValidation(CertificateValidator validator, CertificateValidationEventArgs e);

    /// <summary>
    /// Callback for a value update. clientHandle identifies which monitored item produced the
    /// DataValue.
    /// </summary>
    public delegate void ValueChanged(object clientHandle, DataValue value);
}
