// Stand-in for the hub's local desktop service: its in-memory state (sign-in, containers,
// keywords, metadata, preview info, services, settings) and its event listeners.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using SyncState = Belrinor.Hub.ClientEnvironment.gRPCInterface.SyncState;

namespace HubService;

/// <summary>The open event streams of one kind, by client id.</summary>
public class Listeners<T>
{
    private readonly ConcurrentDictionary<string, Channel<T>> channels = new();

    public int Push(T message)
    {
        foreach (var channel in channels.Values) channel.Writer.TryWrite(message);
        return channels.Count;
    }

    /// <summary>Streams the messages to the caller until it unregisters or goes away.</summary>
    public async Task Serve(string clientId, IServerStreamWriter<T> stream, ServerCallContext context)
    {
        var channel = Channel.CreateUnbounded<T>();
        channels[clientId] = channel;
        await context.WriteResponseHeadersAsync(new Grpc.Core.Metadata());
        try
        {
            await foreach (var message in channel.Reader.ReadAllAsync(context.CancellationToken))
                await stream.WriteAsync(message);
        }
        catch (OperationCanceledException) { }
        finally { channels.TryRemove(new KeyValuePair<string, Channel<T>>(clientId, channel)); }
    }

    public void Unregister(string clientId)
    {
        if (channels.TryRemove(clientId, out var channel)) channel.Writer.TryComplete();
    }
}

public class ContainerRecord
{
    public Guid Id;
    public string Name = "";
    public HashSet<Guid> Parents = new();
    public List<ContentItem> Contents = new();
    public Dictionary<string, ContentFile> Files = new();
    public HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (string Value, DateTime Modified)> Metadata = new();
    public PreviewInfoReply Preview;
    public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow, LastSync = DateTime.UtcNow;
    public SyncState SyncState = SyncState.LocalNewer;
}

public record ContentFile(string Path, long Size);

public class HubState
{
    public const string UserName = "standin-user";
    public readonly object Lock = new();
    public bool LoggedIn;
    public string Token = "";
    public readonly Dictionary<Guid, ContainerRecord> Containers = new();
    public readonly Dictionary<string, DateTime> Keywords = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<ServiceType, ServiceStatus> Services = new();
    public readonly Dictionary<ServiceType, int> CycleLengths = new();
    public DateTime LastMirroring = DateTime.MinValue.ToUniversalTime();
    public readonly List<ConfigurationProperty> Settings = new();
    private readonly List<ConfigurationProperty> defaults = new();

    public readonly Listeners<AuthEventResponse> AuthListeners = new();
    public readonly Listeners<CaptureEventResponse> CaptureListeners = new();
    public readonly Listeners<EventResponse> EventListeners = new();
    public readonly Listeners<ContainerEventResponse> ContainerListeners = new();

    public HubState(string dataFolder, bool withCacheFolder)
    {
        string cache = Path.Combine(dataFolder, "WebViewCache");
        Directory.CreateDirectory(cache);
        if (withCacheFolder) defaults.Add(Property("WebViewConfiguration", "CacheFolder", cache));
        defaults.Add(Property("General", "DataFolder", dataFolder));
        ResetSettings();
        foreach (var type in new[] { ServiceType.MirroringService, ServiceType.TransferService, ServiceType.SyncService })
        {
            Services[type] = new ServiceStatus { ServiceType = type, Running = true };
            CycleLengths[type] = 300;
        }
    }

    public void ResetSettings()
    {
        Settings.Clear();
        Settings.AddRange(defaults.Select(p => p.Clone()));
    }

    public static ConfigurationProperty Property(string section, string name, string value) =>
        new() { ConfigurationSection = section, PropertyName = name, Value = value };

    public ConfigurationProperty Default(string section, string name) =>
        defaults.FirstOrDefault(p => p.ConfigurationSection == section && p.PropertyName == name);

    public void SetLoggedIn(bool loggedIn)
    {
        LoggedIn = loggedIn;
        Token = loggedIn ? "standin-token-" + Guid.NewGuid().ToString("N") : "";
        AuthListeners.Push(new AuthEventResponse { LoginStateChanged = new LoginStateChangedEvent { IsLoggedIn = loggedIn } });
    }

    public void Changed(Guid id) =>
        ContainerListeners.Push(new ContainerEventResponse { ContainerChangeEvent = new ContainerChangeEvent { ContainerGuid = id.ToString("D") } });

    public ContainerRecord Find(string guid) =>
        Guid.TryParse(guid, out var id) && Containers.TryGetValue(id, out var c) ? c : null;

    public ContainerRecord Require(string guid) =>
        Find(guid) ?? throw new RpcException(new Status(StatusCode.NotFound, $"Container {guid} not found."));

    public IEnumerable<ContainerRecord> Descendants(ContainerRecord c) =>
        Containers.Values.Where(x => x.Parents.Contains(c.Id)).SelectMany(x => Descendants(x).Prepend(x)).ToList();

    public static Timestamp Time(DateTime t) => Timestamp.FromDateTime(DateTime.SpecifyKind(t, DateTimeKind.Utc));

    public static ContainerItem ToItem(ContainerRecord c)
    {
        var item = new ContainerItem
        {
            ContainerGuid = c.Id.ToString("D"), Name = c.Name, Isdirty = c.SyncState != SyncState.InSync,
            StructureLocation = Location.Local, LastSyncDate = Time(c.LastSync), ModifiedDate = Time(c.Modified), SyncState = c.SyncState,
        };
        item.ContentInfo.AddRange(c.Contents);
        return item;
    }

    public static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp4" => "video/mp4", ".mov" => "video/quicktime", ".avi" => "video/x-msvideo", ".wav" => "audio/wav",
        ".mp3" => "audio/mpeg", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".veg" => "application/x-vegas-project",
        _ => "application/octet-stream",
    };

    public static string FileUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;
}
