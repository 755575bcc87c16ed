/*
 * Controls hub background services through a hub base services connector. Each service call maps
 * the service type to the base enum through the implementation converter, awaits the base
 * operation, and reduces its ServiceActionResult to the Success flag. Exceptions from the base
 * connector are not caught, so they reach the caller.
 */
using System;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.EventArgs;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using CalsaVel.Vegas.SolreLio.Connector;
using CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs;

namespace CalsaVel.Vegas.SolreLio.Implementation.Connector
{
    public class ServicesConnector : IServicesConnector
    {
        public IBaseServicesConnector _baseServicesConnector;


        public ServicesConnector()
        {
            _baseServicesConnector = new BaseServicesConnector();
        }
        
        public async Task<DateTime> GetLastMirroringDate()
        {
            // The date is returned exactly as the base connector provides it, with no conversion.
            return await _baseServicesConnector.GetLastMirroringDate();
        }

        public async Task<bool> SuspendService(CalsaVel.Vegas.SolreLio.Enum.ServiceType serviceType, bool suspendIndefinitely,
            TimeSpan? suspendDuration = null)
        {
            // suspendDuration, null by default, is forwarded unchanged together with
            // suspendIndefinitely; how the two combine is left to the base connector.
            ServiceActionResult res = await _baseServicesConnector.SuspendService(Implementation.Enum.Converter.Convert(serviceType), suspendIndefinitely, suspendDuration);
            // Only Success is kept, and any other data the result carries is dropped.
            return res.Success;
        }

        public async Task<bool> ResumeService(CalsaVel.Vegas.SolreLio.Enum.ServiceType serviceType)
        {
            ServiceActionResult res = await _baseServicesConnector.ResumeService(Implementation.Enum.Converter.Convert(serviceType));
            return res.Success;
        }
        
        public async Task<bool> TriggerServiceExecution(CalsaVel.Vegas.SolreLio.Enum.ServiceType serviceType)
        {
            ServiceActionResult res = await _baseServicesConnector.TriggerServiceExecution(Implementation.Enum.Converter.Convert(serviceType));
            return res.Success;
        }

        public async Task<bool> SetServiceCycleLength(CalsaVel.Vegas.SolreLio.Enum.ServiceType serviceType,
            int cycleLengthSeconds)
        {
            // cycleLengthSeconds is forwarded without any range check here.
            ServiceActionResult res = await _baseServicesConnector.SetServiceCycleLength(Implementation.Enum.Converter.Convert(serviceType), cycleLengthSeconds);
            return res.Success;
        }

    }
}
