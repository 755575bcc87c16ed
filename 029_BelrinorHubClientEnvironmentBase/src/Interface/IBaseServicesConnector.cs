/*
 * Declares asynchronous control over background services chosen by ServiceType: reading
 * configuration, status and the last mirroring date, and changing cycle length, suspending,
 * resuming or triggering a run, each change returning a ServiceActionResult.
 */
using Belrinor.Hub.ClientEnvironment.gRPCInterface;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseServicesConnector
    {
        Task<DateTime> GetLastMirroringDate();

        Task<IList<ServiceConfiguration>> GetServiceConfiguration();

        Task<IList<ServiceStatus>> GetServiceStatus();

        /// <summary>
        /// Cycle length is given in whole seconds.
        /// </summary>
        Task<ServiceActionResult> SetServiceCycleLength(ServiceType serviceType, int cycleLengthSeconds);

        /// <summary>
        /// The nullable duration is optional and separate from the indefinite flag.
        /// </summary>
        Task<ServiceActionResult> SuspendService(ServiceType serviceType, bool suspendIndefinitely, TimeSpan? suspendDuration = null);

        Task<ServiceActionResult> ResumeService(ServiceType serviceType);

        Task<ServiceActionResult> TriggerServiceExecution(ServiceType serviceType);
    }
}
