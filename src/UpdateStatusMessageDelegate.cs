/*
 * Declares a callback type that receives one status message string and returns nothing.
 */
using System.Security.Principal;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ZoomIntegration_Part
{
    public delegate void UpdateStatusMessageDelegate(string msg);
}
