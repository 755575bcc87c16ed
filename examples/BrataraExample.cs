// Example: search, details, download URLs and categories through BrataraAPI against the stand-in server (see README).
using System;
using System.Collections.Generic;
using CalsaVel.Vegas.Bratara;
using CalsaVel.Vegas.Bratara.Request;
using Newtonsoft.Json;

static class BrataraExample
{
    /// <summary>
    /// Attaches printers for both outcomes, then blocks on Evaluate. A reply is printed as JSON
    /// under the type name T, and an error prints its Errors.
    /// </summary>
    static void Run<T>(ResponseHandler<T> handler) where T : class
    {
        handler.OnSuccess += reply => Console.WriteLine(typeof(T).Name + ": " + JsonConvert.SerializeObject(reply));
        handler.OnError += error => Console.WriteLine(typeof(T).Name + " error: " + error.Errors);
        handler.Evaluate().Wait();
    }

    /// <summary>
    /// Each Run finishes before the next request starts, so the replies print in this order.
    /// </summary>
    static void Main()
    {
        var api = new BrataraAPI();
        Run(api.ExecuteRequest(new VideoSearch { Keywords = "park", HasPropertyReleased = true, ResultsPerPage = 5 }));
        // Details are asked for a list of three IDs in one request.
        Run(api.ExecuteRequest(new VideoDetails(), new DetailsItemList { stockItemIds = new List<long> { 101, 999, -1 } }));
        Run(api.ExecuteRequest(new VideoDownload { ItemId = 102 }));
        Run(api.ExecuteRequest(new AudioDownload { ItemId = 201 }));
        Run(api.ExecuteRequest(new AudioCategories()));
    }
}
