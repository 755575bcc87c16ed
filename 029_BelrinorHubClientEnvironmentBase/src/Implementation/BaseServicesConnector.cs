/*
 * Wraps the hub's service-management gRPC calls for desktop tools. Each method calls
 * EnsureConnected before using the client it inherits from BaseConnector, then sends one request.
 * Read calls copy the protobuf reply into a plain DateTime or list and fall back to a default when
 * no reply object arrives. Action calls return the server's ServiceActionResult unchanged. Dispose
 * hands off to Cleanup in the base connector.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Implementation
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Google.Protobuf.WellKnownTypes;
    using Belrinor.Hub.ClientEnvironment.BaseConnector.Interface;
    using Belrinor.Hub.ClientEnvironment.gRPCInterface;

    public class BaseServicesConnector : BaseConnector<HubServices.HubServicesClient>, IBaseServicesConnector, IDisposable
    {
        public async Task<DateTime> GetLastMirroringDate()
        {
            EnsureConnected();

            // Starts at DateTime.MinValue, so a null reply yields that value instead of an
            // exception, and callers can treat MinValue as no date received.
            var lastDate = DateTime.MinValue;

            var result = await client.GetLastMirroringDateAsync(new Empty());
            if (result != null)
            {
                // Timestamp.ToDateTime returns a UTC DateTime, so comparisons with local times
                // need a conversion first.
                lastDate = result.LastMirroringDate.ToDateTime();
            }

            return lastDate;
        }

        public async Task<IList<Belrinor.Hub.ClientEnvironment.gRPCInterface.ServiceStatus>> GetServiceStatus()
        {
            EnsureConnected();

            // The list is created before the call and always returned, so a null reply gives
            // callers an empty list and never null.
            var serviceStatuses = new List<Belrinor.Hub.ClientEnvironment.gRPCInterface.ServiceStatus>();
            var result = await client.GetServiceStatusAsync(new Empty());
            if (result != null)
            {
                // AddRange copies the repeated field's items into a list that is detached from the
                // protobuf message.
                serviceStatuses.AddRange(result.Services);
            }

            return serviceStatuses;
        }

        public async Task<IList<Belrinor.Hub.ClientEnvironment.gRPCInterface.ServiceConfiguration>> GetServiceConfiguration()
        {
            EnsureConnected();

            var configurations = new List<Belrinor.Hub.ClientEnvironment.gRPCInterface.ServiceConfiguration>();
            var result = await client.GetServiceConfigurationAsync(new Empty());
            if (result != null)
            {
                configurations.AddRange(result.Configurations);
            }

            return configurations;
        }

        public async Task<ServiceActionResult> SuspendService(ServiceType serviceType, bool suspendIndefinitely, TimeSpan? suspendDuration = null)
        {
            EnsureConnected();

            var request = new SuspendServiceRequest { ServiceType = serviceType, SuspendIndefinitely = suspendIndefinitely };
            // A duration is sent only for timed suspensions. When suspendIndefinitely is true,
            // suspendDuration is ignored, and when it is false with a null duration,
            // SuspendDuration stays unset. Example: false with TimeSpan.FromMinutes(30) sends a
            // Duration of 1800 seconds.
            if (!suspendIndefinitely && suspendDuration.HasValue)
            {
                request.SuspendDuration = Duration.FromTimeSpan(suspendDuration.Value);
            }

            // The reply is passed through as-is, and a failed call surfaces as an RpcException
            // from the gRPC client rather than as a result.
            return await client.SuspendServiceAsync(request);
        }

        public async Task<ServiceActionResult> ResumeService(ServiceType serviceType)
        {
            EnsureConnected();

            var request = new ResumeServiceRequest { ServiceType = serviceType };

            return await client.ResumeServiceAsync(request);
        }

        public async Task<ServiceActionResult> TriggerServiceExecution(ServiceType serviceType)
        {
            EnsureConnected();

            var request = new TriggerServiceRequest { ServiceType = serviceType };

            return await client.TriggerServiceExecutionAsync(request);
        }

        public async Task<ServiceActionResult> SetServiceCycleLength(ServiceType serviceType, int cycleLengthSeconds)
        {
            EnsureConnected();

            // cycleLengthSeconds is forwarded without any range check on the client side.
            var request = new SetServiceCycleLengthRequest { ServiceType = serviceType, CycleLengthSeconds = cycleLengthSeconds };

            return await this.client.SetServiceCycleLengthAsync(request);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs only when disposing is true; a call with false does nothing.
            if (disposing)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime to skip finalization, since Dispose(true) has already released the
            // connection through Cleanup.
            GC.SuppressFinalize(this);
        }
    }
}
