// Stand-in for the hub's local desktop service (not here): serves the hub's gRPC services over
// gRPC-Web (HTTP/1.1) on 127.0.0.1 only, with its state in memory. Sign-in is a plain stand-in:
// nobody is signed in at start; Login signs in the stand-in's user.
//   dotnet stubs/HubService/bin/HubService.dll --port N [--data DIR] [--no-cache-folder]
// POST /standin/capture-finished with a JSON body pushes a capture-finished event to every
// capture listener (the body is the event's message).
using HubService;

int port = 0;
string data = Path.Combine(Path.GetTempPath(), "HubService");
bool cacheFolder = true;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--data") data = args[++i];
    else if (args[i] == "--no-cache-folder") cacheFolder = false;
}

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddGrpc();
builder.Services.AddSingleton(new HubState(data, cacheFolder));
var app = builder.Build();
app.UseGrpcWeb(new GrpcWebOptions { DefaultEnabled = true });
app.MapGrpcService<AuthenticationService>();
app.MapGrpcService<CaptureService>();
app.MapGrpcService<EventsService>();
app.MapGrpcService<LoginService>();
app.MapGrpcService<UrlProviderService>();
app.MapGrpcService<ContainerService>();
app.MapGrpcService<KeywordsService>();
app.MapGrpcService<MetadataService>();
app.MapGrpcService<PreviewInfoService>();
app.MapGrpcService<ServicesService>();
app.MapGrpcService<SettingsService>();
app.MapPost("/standin/capture-finished", async (HttpRequest request, HubState state) =>
{
    string message = await new StreamReader(request.Body).ReadToEndAsync();
    return Results.Text(state.CaptureListeners.Push(new Belrinor.Hub.ClientEnvironment.gRPCInterface.CaptureEventResponse
    {
        FinishedEvent = new Belrinor.Hub.ClientEnvironment.gRPCInterface.FinishedMessage { Message = message }
    }).ToString());
});
await app.StartAsync();
Console.WriteLine($"HubService listening on {app.Urls.First()}");
await app.WaitForShutdownAsync();
