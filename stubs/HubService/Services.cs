// Stand-in for the hub's local desktop service: the gRPC services the connectors call.
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using Belrinor.Hub.ClientEnvironment.gRPCInterface;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Svc = Belrinor.Hub.ClientEnvironment.gRPCInterface.Services;
using SyncState = Belrinor.Hub.ClientEnvironment.gRPCInterface.SyncState;

namespace HubService;

public class AuthenticationService(HubState s) : HubAuthentication.HubAuthenticationBase
{
    static SucceededResponse Ok(bool b) => new() { Succeeded = b };
    public override Task<SucceededResponse> Login(Empty r, ServerCallContext c) { lock (s.Lock) s.SetLoggedIn(true); return Task.FromResult(Ok(true)); }
    public override Task<SucceededResponse> Logout(Empty r, ServerCallContext c) { lock (s.Lock) s.SetLoggedIn(false); return Task.FromResult(Ok(true)); }
    public override Task<SucceededResponse> LoggedIn(Empty r, ServerCallContext c) => Task.FromResult(Ok(s.LoggedIn));
    public override Task<GetUserDetailResponse> GetUserDetail(GetUserDetailRequest r, ServerCallContext c) =>
        Task.FromResult(new GetUserDetailResponse { UserName = s.LoggedIn ? HubState.UserName : "" });
    public override Task<GetUrlResponse> GetHubAutoLoginUrl(GetHubAutoLoginUrlRequest r, ServerCallContext c) =>
        Task.FromResult(s.LoggedIn
            ? new GetUrlResponse { Url = $"https://127.0.0.1:{c.GetHttpContext().Connection.LocalPort}/autologin?product={r.ProductId}&culture={r.Culture}&version={r.Version?.Major}.{r.Version?.Minor}.{r.Version?.Patch}&token={s.Token}" }
            : new GetUrlResponse { ErrorCode = 401, ErrorMessage = "Not signed in." });
    public override Task<TokenResponse> GetToken(Empty r, ServerCallContext c) => Task.FromResult(new TokenResponse { Token = s.Token });
    public override Task RegisterAuthEventCallbacks(ClientIdRequest r, IServerStreamWriter<AuthEventResponse> w, ServerCallContext c) => s.AuthListeners.Serve(r.ClientId, w, c);
    public override Task<Empty> UnregisterAuthEventCallbacks(ClientIdRequest r, ServerCallContext c) { s.AuthListeners.Unregister(r.ClientId); return Task.FromResult(new Empty()); }
}

public class CaptureService(HubState s) : HubCapture.HubCaptureBase
{
    public override Task RegisterEventCallbacks(ClientIdRequest r, IServerStreamWriter<CaptureEventResponse> w, ServerCallContext c) => s.CaptureListeners.Serve(r.ClientId, w, c);
    public override Task<Empty> UnregisterEventCallbacks(ClientIdRequest r, ServerCallContext c) { s.CaptureListeners.Unregister(r.ClientId); return Task.FromResult(new Empty()); }
}

public class EventsService(HubState s) : Svc.HubEvents.HubEventsBase
{
    public override Task RegisterEventCallbacks(ClientIdRequest r, IServerStreamWriter<EventResponse> w, ServerCallContext c) => s.EventListeners.Serve(r.ClientId, w, c);
    public override Task<Empty> UnregisterEventCallbacks(ClientIdRequest r, ServerCallContext c) { s.EventListeners.Unregister(r.ClientId); return Task.FromResult(new Empty()); }
}

public class LoginService(HubState s) : Svc.HubLogin.HubLoginBase
{
    /// <summary>The host reports the outcome of its own sign-in page.</summary>
    public override Task<Empty> SignalLoginState(LoginStateResult r, ServerCallContext c)
    {
        lock (s.Lock) if (r.LoginSucceeded != s.LoggedIn) s.SetLoggedIn(r.LoginSucceeded);
        return Task.FromResult(new Empty());
    }
}

public class UrlProviderService : HubUrlProvider.HubUrlProviderBase
{
    public override Task<GetUrlResponse> GetUrl(GetUrlRequest r, ServerCallContext c) => Task.FromResult(new GetUrlResponse
    {
        Url = $"http://127.0.0.1:{c.GetHttpContext().Connection.LocalPort}/{Uri.EscapeDataString(r.UrlId)}?product={r.ProductId}&culture={r.Culture}&version={r.Version.Major}.{r.Version.Minor}.{r.Version.Patch}"
    });
}

public class ContainerService(HubState s) : Svc.HubContainer.HubContainerBase
{
    public override Task<ContainerReply> Create(CreateContainerRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var id = Guid.TryParse(r.ContainerGuid, out var g) && g != Guid.Empty ? g : Guid.NewGuid();
            if (s.Containers.ContainsKey(id)) throw new RpcException(new Status(StatusCode.AlreadyExists, $"Container {id} exists."));
            var parent = Guid.TryParse(r.ParentContainerGuid, out var p) ? p : Guid.Empty;
            if (parent != Guid.Empty) s.Require(r.ParentContainerGuid);
            var record = new ContainerRecord { Id = id, Name = r.Name };
            record.Parents.Add(parent);
            if (!string.IsNullOrEmpty(r.ContentPath))
            {
                var content = new ContentItem
                {
                    ContentGuid = Guid.NewGuid().ToString("D"), Type = ContentType.Content, MimeType = HubState.MimeType(r.ContentPath),
                    Uri = HubState.FileUri(r.ContentPath), ContentLocation = Location.Local,
                    LastSyncDate = HubState.Time(record.LastSync), ModifiedDate = HubState.Time(record.Modified),
                };
                record.Contents.Add(content);
                record.Files[content.ContentGuid] = new ContentFile(r.ContentPath, File.Exists(r.ContentPath) ? new FileInfo(r.ContentPath).Length : 0);
            }
            s.Containers[id] = record;
            s.Changed(id);
            return Task.FromResult(new ContainerReply { Container = HubState.ToItem(record) });
        }
    }

    public override Task<ContainerReply> Rename(RenameContainerRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var record = s.Require(r.ContainerGuid);
            record.Name = r.Name;
            record.Modified = DateTime.UtcNow;
            record.SyncState = SyncState.LocalNewer;
            s.Changed(record.Id);
            return Task.FromResult(new ContainerReply { Container = HubState.ToItem(record) });
        }
    }

    /// <summary>Recursive removes the container and everything below it; otherwise only the link to the parent
    /// goes, and the container itself once no parent is left.</summary>
    public override Task<DeleteContainerResponse> Delete(DeleteContainerRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var record = s.Find(r.ContainerGuid);
            if (record == null) return Task.FromResult(new DeleteContainerResponse { Deleted = false });
            var gone = new List<ContainerRecord>();
            if (r.Recursive) gone.AddRange(s.Descendants(record).Prepend(record));
            else if (!record.Parents.Remove(Guid.Parse(r.ParentContainerGuid))) return Task.FromResult(new DeleteContainerResponse { Deleted = false });
            else if (record.Parents.Count == 0) gone.Add(record);
            foreach (var g in gone) s.Containers.Remove(g.Id);
            s.Changed(record.Id);
            return Task.FromResult(new DeleteContainerResponse { Deleted = true });
        }
    }

    public override async Task List(ListContainerRequest r, IServerStreamWriter<ContainerGuidResponse> w, ServerCallContext c)
    {
        List<ContainerRecord> result;
        lock (s.Lock)
        {
            var parent = Guid.TryParse(r.ParentContainerGuid, out var p) ? p : Guid.Empty;
            IEnumerable<ContainerRecord> items = s.Containers.Values.Where(x => x.Parents.Contains(parent));
            var f = r.FilteringOptions;
            if (f != null)
            {
                long Size(ContainerRecord x) => x.Files.Values.Sum(v => v.Size);
                if (f.HasMinFileSize) items = items.Where(x => Size(x) >= f.MinFileSize);
                if (f.HasMaxFileSize) items = items.Where(x => Size(x) <= f.MaxFileSize);
                if (f.SyncStates.Count > 0) items = items.Where(x => f.SyncStates.Contains(x.SyncState));
                if (f.MimeTypes.Count > 0) items = items.Where(x => x.Contents.Any(ci => f.MimeTypes.Contains(ci.MimeType)));
                if (f.Keywords.Count > 0) items = items.Where(x => f.Keywords.Any(x.Keywords.Contains));
                if (f.MetadataKeys.Count > 0) items = items.Where(x => f.MetadataKeys.All(x.Metadata.ContainsKey));
                if (f.Names.Count > 0) items = items.Where(x => f.Names.Any(n => string.Equals(n, x.Name, StringComparison.OrdinalIgnoreCase)));
                if (f.ContainerTypes.Count > 0)
                    items = items.Where(x => f.ContainerTypes.Contains(x.Contents.Count > 0 ? ContainerType.FileContent : ContainerType.Structural));
            }
            var sort = r.SortingOptions;
            if (sort != null && sort.SortBy != SortProperty.None)
            {
                Func<ContainerRecord, object> key = sort.SortBy switch
                {
                    SortProperty.Name => x => x.Name,
                    SortProperty.ContentSize => x => x.Files.Values.Sum(v => v.Size),
                    SortProperty.SyncState => x => x.SyncState,
                    SortProperty.MimeType => x => x.Contents.FirstOrDefault()?.MimeType ?? "",
                    SortProperty.ModificationDate => x => x.Modified,
                    _ => x => x.LastSync,
                };
                items = sort.SortDirection == SortDirection.Descending ? items.OrderByDescending(key) : items.OrderBy(key);
            }
            var page = r.PagingOptions;
            if (page != null && page.PageSize > 0)
                items = items.Skip((int)Math.Min(int.MaxValue, (long)Math.Max(0, page.PageNumber - 1) * page.PageSize)).Take(page.PageSize);
            result = items.ToList();
        }
        foreach (var x in result) await w.WriteAsync(new ContainerGuidResponse { ContainerGuid = x.Id.ToString("D") });
    }

    public override Task<AddLinkResponse> AddLinkTo(ContainerLinkRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var child = s.Require(r.LinkChildContainerGuid);
            var parent = Guid.Parse(r.LinkParentContainerGuid);
            if (parent != Guid.Empty) s.Require(r.LinkParentContainerGuid);
            bool added = child.Parents.Add(parent);
            if (added) s.Changed(child.Id);
            return Task.FromResult(new AddLinkResponse { Added = added });
        }
    }

    public override Task<SucceededResponse> RemoveLinkFrom(ContainerLinkRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var child = s.Require(r.LinkChildContainerGuid);
            bool removed = child.Parents.Remove(Guid.Parse(r.LinkParentContainerGuid));
            if (removed) s.Changed(child.Id);
            return Task.FromResult(new SucceededResponse { Succeeded = removed });
        }
    }

    public override Task<MoveToContainerResponse> MoveTo(MoveToContainerRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var moving = s.Require(r.MovingContainerGuid);
            var destination = Guid.Parse(r.DestinationContainerGuid);
            if (destination != Guid.Empty) s.Require(r.DestinationContainerGuid);
            if (!moving.Parents.Remove(Guid.Parse(r.SourceContainerGuid))) return Task.FromResult(new MoveToContainerResponse { Moved = false });
            moving.Parents.Add(destination);
            s.Changed(moving.Id);
            return Task.FromResult(new MoveToContainerResponse { Moved = true });
        }
    }

    public override async Task Get(GetContainerRequest r, IServerStreamWriter<ContainerItem> w, ServerCallContext c)
    {
        List<ContainerItem> items;
        lock (s.Lock) items = r.Guids.Select(s.Find).Where(x => x != null).Select(HubState.ToItem).ToList();
        foreach (var item in items) await w.WriteAsync(item);
    }

    /// <summary>Queues the container: its transfers run at once and are reported on the event stream.</summary>
    public override Task<SynchronizeResponse> Synchronize(SynchronizeRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var record = s.Find(r.ContainerGuid);
            if (record == null || r.Direction == SyncDirection.None) return Task.FromResult(new SynchronizeResponse { Enqueued = false });
            s.EventListeners.Push(new EventResponse { MirroringEvent = new MirroringEvent { Running = true } });
            foreach (var content in record.Contents)
            {
                long size = record.Files.TryGetValue(content.ContentGuid, out var f) ? f.Size : 0;
                s.EventListeners.Push(new EventResponse { TransferProgressEvent = new TransferProgressEvent { ContainerGuid = r.ContainerGuid, Direction = r.Direction, BytesTransferred = size, TotalBytes = size } });
                s.EventListeners.Push(new EventResponse { TransferFinishEvent = new TransferFinishEvent { ContainerGuid = r.ContainerGuid, Direction = r.Direction, FileSize = size, ContentGuid = content.ContentGuid } });
            }
            record.SyncState = SyncState.InSync;
            record.LastSync = DateTime.UtcNow;
            s.EventListeners.Push(new EventResponse { MirroringEvent = new MirroringEvent { Running = false } });
            return Task.FromResult(new SynchronizeResponse { Enqueued = true });
        }
    }

    public override Task<SucceededResponse> Resolve(ResolveRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var record = s.Find(r.ContainerGuid);
            if (record == null || record.SyncState != SyncState.Conflicted) return Task.FromResult(new SucceededResponse { Succeeded = false });
            record.SyncState = SyncState.InSync;
            return Task.FromResult(new SucceededResponse { Succeeded = true });
        }
    }

    GetUrlResponse Url(string page, ContainerUrlRequestMessage r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            if (s.Find(r.ContainerGuid) == null) return new GetUrlResponse { ErrorCode = 404, ErrorMessage = $"Container {r.ContainerGuid} not found." };
            if (!s.LoggedIn) return new GetUrlResponse { ErrorCode = 401, ErrorMessage = "Not signed in." };
            return new GetUrlResponse { Url = $"http://127.0.0.1:{c.GetHttpContext().Connection.LocalPort}/{page}/{r.ContainerGuid}?product={r.ProductId}&culture={r.Culture}" };
        }
    }
    public override Task<GetUrlResponse> GetShareAdminUrl(ContainerUrlRequestMessage r, ServerCallContext c) => Task.FromResult(Url("share", r, c));
    public override Task<GetUrlResponse> GetQuickUploadUrl(ContainerUrlRequestMessage r, ServerCallContext c) => Task.FromResult(Url("upload", r, c));

    /// <summary>The stand-in keeps local containers only: there is no online side.</summary>
    public override async Task GetLocalAndOnlineInfo(GetLocalAndOnlineInfoRequest r, IServerStreamWriter<LocalAndOnlineInfo> w, ServerCallContext c)
    {
        List<LocalAndOnlineInfo> items;
        lock (s.Lock) items = r.Guids.Select(s.Find).Where(x => x != null).Select(x => new LocalAndOnlineInfo { LocalContainer = HubState.ToItem(x) }).ToList();
        foreach (var item in items) await w.WriteAsync(item);
    }

    public override Task RegisterEventCallbacks(ClientIdRequest r, IServerStreamWriter<ContainerEventResponse> w, ServerCallContext c) => s.ContainerListeners.Serve(r.ClientId, w, c);
    public override Task<Empty> UnregisterEventCallbacks(ClientIdRequest r, ServerCallContext c) { s.ContainerListeners.Unregister(r.ClientId); return Task.FromResult(new Empty()); }
}

public class KeywordsService(HubState s) : Svc.HubKeywords.HubKeywordsBase
{
    static KeywordItem Item(string name, DateTime t) => new() { Name = name, LastSyncDate = HubState.Time(t), ModifiedDate = HubState.Time(t), SyncState = SyncState.LocalNewer };
    static SucceededResponse Ok(bool b) => new() { Succeeded = b };

    public override async Task GetAll(Empty r, IServerStreamWriter<KeywordItem> w, ServerCallContext c)
    {
        List<KeywordItem> items;
        lock (s.Lock) items = s.Keywords.Select(k => Item(k.Key, k.Value)).ToList();
        foreach (var item in items) await w.WriteAsync(item);
    }

    public override async Task Get(GetKeywordsRequest r, IServerStreamWriter<KeywordItem> w, ServerCallContext c)
    {
        List<KeywordItem> items;
        lock (s.Lock) items = s.Require(r.ContainerGuid).Keywords.Select(k => Item(k, s.Keywords[k])).ToList();
        foreach (var item in items) await w.WriteAsync(item);
    }

    public override Task<SucceededResponse> Add(AddKeywordRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(Ok(s.Keywords.TryAdd(r.Keyword, DateTime.UtcNow)));
    }

    public override Task<SucceededResponse> Delete(DeleteKeywordRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            foreach (var x in s.Containers.Values) x.Keywords.Remove(r.Keyword);
            return Task.FromResult(Ok(s.Keywords.Remove(r.Keyword)));
        }
    }

    public override Task<SucceededResponse> Assign(AssignKeywordRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var record = s.Require(r.ContainerGuid);
            s.Keywords.TryAdd(r.Keyword, DateTime.UtcNow);
            return Task.FromResult(Ok(record.Keywords.Add(r.Keyword)));
        }
    }

    public override Task<SucceededResponse> Unassign(UnassignKeywordRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(Ok(s.Require(r.ContainerGuid).Keywords.Remove(r.Keyword)));
    }

    public override Task<SucceededResponse> Rename(RenameKeywordRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            if (!s.Keywords.Remove(r.KeywordOld) || !s.Keywords.TryAdd(r.KeywordNew, DateTime.UtcNow)) return Task.FromResult(Ok(false));
            foreach (var x in s.Containers.Values.Where(x => x.Keywords.Remove(r.KeywordOld))) x.Keywords.Add(r.KeywordNew);
            return Task.FromResult(Ok(true));
        }
    }
}

public class MetadataService(HubState s) : Svc.HubMetadata.HubMetadataBase
{
    static MetadataItem Item(string key, (string Value, DateTime Modified) v) => new()
    { Key = key, Value = v.Value, LastSyncDate = HubState.Time(v.Modified), ModifiedDate = HubState.Time(v.Modified), SyncState = SyncState.LocalNewer };

    /// <summary>The requested keys the container has (all of them when no key is asked for).</summary>
    public override async Task Get(GetMetadataRequest r, IServerStreamWriter<MetadataItem> w, ServerCallContext c)
    {
        List<MetadataItem> items;
        lock (s.Lock)
        {
            var md = s.Require(r.ContainerGuid).Metadata;
            items = md.Where(kv => r.Keys.Count == 0 || r.Keys.Contains(kv.Key)).Select(kv => Item(kv.Key, kv.Value)).ToList();
        }
        foreach (var item in items) await w.WriteAsync(item);
    }

    public override async Task List(ListMetadataRequest r, IServerStreamWriter<MetadataItem> w, ServerCallContext c)
    {
        List<MetadataItem> items;
        lock (s.Lock) items = s.Require(r.ContainerGuid).Metadata.Select(kv => Item(kv.Key, kv.Value)).ToList();
        foreach (var item in items) await w.WriteAsync(item);
    }

    public override Task<SucceededResponse> Delete(DeleteMetadataRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new SucceededResponse { Succeeded = s.Require(r.ContainerGuid).Metadata.Remove(r.Key) });
    }

    public override Task<SucceededResponse> Set(SetMetadataRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            s.Require(r.ContainerGuid).Metadata[r.Key] = (r.Value, DateTime.UtcNow);
            return Task.FromResult(new SucceededResponse { Succeeded = true });
        }
    }
}

public class PreviewInfoService(HubState s) : Svc.HubPreviewInfo.HubPreviewInfoBase
{
    public override Task<PreviewInfoReply> Get(GetPreviewInfoRequest r, ServerCallContext c)
    {
        lock (s.Lock)
            return Task.FromResult(s.Require(r.ContainerGuid).Preview ?? throw new RpcException(new Status(StatusCode.NotFound, "No preview.")));
    }

    public override Task<SucceededResponse> Delete(DeletePreviewInfoRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var record = s.Require(r.ContainerGuid);
            bool had = record.Preview != null;
            record.Preview = null;
            return Task.FromResult(new SucceededResponse { Succeeded = had });
        }
    }

    public override Task<SucceededResponse> Set(SetPreviewInfoRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var now = HubState.Time(DateTime.UtcNow);
            s.Require(r.ContainerGuid).Preview = new PreviewInfoReply
            { PreviewGuid = Guid.NewGuid().ToString("D"), MimeType = HubState.MimeType(r.PreviewPath), Uri = HubState.FileUri(r.PreviewPath), LastSyncDate = now, ModifiedDate = now };
            return Task.FromResult(new SucceededResponse { Succeeded = true });
        }
    }
}

public class ServicesService(HubState s) : HubServices.HubServicesBase
{
    ServiceActionResult Act(ServiceType type, Action<ServiceStatus> action)
    {
        lock (s.Lock)
        {
            if (!s.Services.TryGetValue(type, out var status)) return new ServiceActionResult { Success = false };
            action(status);
            return new ServiceActionResult { Success = true };
        }
    }

    public override Task<LastMirroringDateResponse> GetLastMirroringDate(Empty r, ServerCallContext c) =>
        Task.FromResult(new LastMirroringDateResponse { LastMirroringDate = HubState.Time(s.LastMirroring) });
    public override Task<ServiceStatusResponse> GetServiceStatus(Empty r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new ServiceStatusResponse { Services = { s.Services.Values.Select(v => v.Clone()) } });
    }
    public override Task<ServiceConfigurationResponse> GetServiceConfiguration(Empty r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new ServiceConfigurationResponse { Configurations = { s.CycleLengths.Select(kv => new ServiceConfiguration { ServiceType = kv.Key, CycleLengthSeconds = kv.Value }) } });
    }
    public override Task<ServiceActionResult> SuspendService(SuspendServiceRequest r, ServerCallContext c) =>
        Task.FromResult(!r.SuspendIndefinitely && r.SuspendDuration == null ? new ServiceActionResult { Success = false }
            : Act(r.ServiceType, st => { st.Suspended = true; st.Running = false; }));
    public override Task<ServiceActionResult> ResumeService(ResumeServiceRequest r, ServerCallContext c) =>
        Task.FromResult(Act(r.ServiceType, st => { st.Suspended = false; st.Running = true; }));
    public override Task<ServiceActionResult> TriggerServiceExecution(TriggerServiceRequest r, ServerCallContext c) =>
        Task.FromResult(Act(r.ServiceType, st => { if (st.ServiceType == ServiceType.MirroringService) s.LastMirroring = DateTime.UtcNow; }));
    public override Task<ServiceActionResult> SetServiceCycleLength(SetServiceCycleLengthRequest r, ServerCallContext c) =>
        Task.FromResult(r.CycleLengthSeconds <= 0 ? new ServiceActionResult { Success = false } : Act(r.ServiceType, st => s.CycleLengths[st.ServiceType] = r.CycleLengthSeconds));
}

public class SettingsService(HubState s) : HubSettings.HubSettingsBase
{
    ConfigurationProperty Find(string section, string name) =>
        s.Settings.FirstOrDefault(p => p.ConfigurationSection == section && p.PropertyName == name);

    public override Task<HubSettingsResponse> GetHubSettings(Empty r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new HubSettingsResponse { Elements = { s.Settings.Select(p => p.Clone()) } });
    }
    public override Task<ConfigurationProperty> GetConfigurationProperty(GetConfigurationPropertyRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(Find(r.ConfigurationSection, r.PropertyName)?.Clone()
            ?? throw new RpcException(new Status(StatusCode.NotFound, $"{r.ConfigurationSection}/{r.PropertyName} is not set.")));
    }
    public override Task<SucceededResponse> SetConfigurationProperty(SetConfigurationPropertyRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var p = Find(r.ConfigurationSection, r.PropertyName);
            if (p == null) s.Settings.Add(HubState.Property(r.ConfigurationSection, r.PropertyName, r.PropertyValue));
            else p.Value = r.PropertyValue;
            return Task.FromResult(new SucceededResponse { Succeeded = true });
        }
    }
    /// <summary>Back to the service's default; a property without one is removed.</summary>
    public override Task<SucceededResponse> ResetConfigurationProperty(ResetConfigurationPropertyRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var p = Find(r.ConfigurationSection, r.PropertyName);
            if (p == null) return Task.FromResult(new SucceededResponse { Succeeded = false });
            var d = s.Default(r.ConfigurationSection, r.PropertyName);
            if (d == null) s.Settings.Remove(p); else p.Value = d.Value;
            return Task.FromResult(new SucceededResponse { Succeeded = true });
        }
    }
    public override Task<SucceededResponse> ResetAllConfigurations(Empty r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            s.ResetSettings();
            return Task.FromResult(new SucceededResponse { Succeeded = true });
        }
    }
}
