using System;
using System.Threading.Tasks;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Finds the headsets and keeps one of them active for the call manager; disposing it stops it.
    /// </summary>
    public interface IHeadsetProvider : IDisposable
    {
        Task StartAsync();
    }
}
