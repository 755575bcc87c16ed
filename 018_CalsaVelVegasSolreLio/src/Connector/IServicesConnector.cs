/*
 * Controls background services chosen by ServiceType: suspend, resume, trigger a run and set the
 * cycle length, plus reading the last mirroring date.
 */
using System;
using System.Threading.Tasks;
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.Connector
{
    public interface IServicesConnector
    {
        Task<DateTime> GetLastMirroringDate();
        /// <summary>
        /// suspendDuration is nullable and defaults to null, apart from the suspendIndefinitely
        /// flag.
        /// </summary>
        Task<bool> SuspendService(ServiceType serviceType, bool suspendIndefinitely, TimeSpan? suspendDuration = null);
        Task<bool> ResumeService(ServiceType serviceType);
        Task<bool> TriggerServiceExecution(ServiceType serviceType);
        Task<bool> SetServiceCycleLength(ServiceType serviceType, int cycleLengthSeconds);
    }
}
