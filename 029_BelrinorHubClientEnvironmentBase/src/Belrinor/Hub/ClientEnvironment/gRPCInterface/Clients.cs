// The clients the connectors name as bare HubXxxClient in gRPCInterface.HubXxx: thin wrappers over
// the clients generated from Protos/services.proto.
using Grpc.Core;

namespace Belrinor.Hub.ClientEnvironment.gRPCInterface.HubEvents
{
    /// <summary>
    /// Adds no members of its own, so every call goes to the generated base client; the channel is
    /// handed straight to the base constructor.
    /// </summary>
    public class HubEventsClient : Services.HubEvents.HubEventsClient { public HubEventsClient(ChannelBase channel) : base(channel) { } }
}

namespace Belrinor.Hub.ClientEnvironment.gRPCInterface.HubLogin
{
    /// <summary>
    /// Same pattern as the events client: only a constructor passing the channel to the generated
    /// login client.
    /// </summary>
    public class HubLoginClient : Services.HubLogin.HubLoginClient { public HubLoginClient(ChannelBase channel) : base(channel) { } }
}

namespace Belrinor.Hub.ClientEnvironment.gRPCInterface.HubContainer
{
    /// <summary>
    /// Passes its channel to the generated container client and inherits all calls unchanged.
    /// </summary>
    public class HubContainerClient : Services.HubContainer.HubContainerClient { public HubContainerClient(ChannelBase channel) : base(channel) { } }
}

namespace Belrinor.Hub.ClientEnvironment.gRPCInterface.HubKeywords
{
    /// <summary>
    /// Passes its channel to the generated keywords client; no extra members.
    /// </summary>
    public class HubKeywordsClient : Services.HubKeywords.HubKeywordsClient { public HubKeywordsClient(ChannelBase channel) : base(channel) { } }
}

namespace Belrinor.Hub.ClientEnvironment.gRPCInterface.HubMetadata
{
    /// <summary>
    /// Passes its channel to the generated metadata client; no extra members.
    /// </summary>
    public class HubMetadataClient : Services.HubMetadata.HubMetadataClient { public HubMetadataClient(ChannelBase channel) : base(channel) { } }
}

namespace Belrinor.Hub.ClientEnvironment.gRPCInterface.HubPreviewInfo
{
    /// <summary>
    /// Passes its channel to the generated preview-info client; no extra members.
    /// </summary>
    public class HubPreviewInfoClient : Services.HubPreviewInfo.HubPreviewInfoClient { public HubPreviewInfoClient(ChannelBase channel) : base(channel) { } }
}
