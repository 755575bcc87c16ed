// Example (014): lists the hub's cognitive services and gets a token for one of them.
// CognitiveExample.exe API_HOST SERVICE_ID; the signed-in user's token comes from HUB_TOKEN.
using System;
using System.Threading.Tasks;
using Belrinor.Hub.Sdk.CognitiveServices;
using Belrinor.Hub.Sdk.Common.Authentication;
using Belrinor.Hub.Sdk.Common.Helpers;

/// <summary>
/// Reads HUB_TOKEN on every call; an unset variable gives a null token.
/// </summary>
class UserToken : IAuthenticationProvider
{
    public Task<string> GetToken() => Task.FromResult(Environment.GetEnvironmentVariable("HUB_TOKEN"));
}

static class CognitiveExample
{
    /// <summary>
    /// The exit code is Run's result: 0 after both calls succeed, and 1 when either throws.
    /// </summary>
    static int Main(string[] args) => Run(args).GetAwaiter().GetResult();

    static async Task<int> Run(string[] args)
    {
        // This runs outside the try, so with no arguments it throws unhandled. A missing second
        // argument fails at args[1] inside the try, which prints the exception and returns 1.
        ConfigSettings.Instance.ApiHostName = args[0];
        var services = new CognitiveServices();
        try
        {
            foreach (var s in await services.GetAvailableServices(new UserToken()))
                Console.WriteLine($"{s.id}\t{s.name}\t{(s.active ? "active" : "inactive")}");
            var token = await services.GetToken(args[1], new UserToken());
            // A null token is printed as the inactive case. Otherwise the region and lifeTime are
            // shown, with "u" giving the universal sortable date form.
            Console.WriteLine(token == null ? "no token (service inactive)" : $"token for {args[1]} in {token.region}, valid until {token.lifeTime:u}");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.GetType().Name + ": " + e.Message);
            return 1;
        }
    }
}
