/*
 * Stand-in for the patch, install, guild icon and launcher update servers: serves the files of
 * one folder over HTTP on 127.0.0.1, with Range requests, so the launcher's downloads can run
 * against this machine. `dotnet run --project stubs/PatchServer -- <folder> [url]`; tests start
 * it in-process through PatchServerHost.StartAsync.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;

namespace PatchServer;

public static class PatchServerHost
{
    public static async Task Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: PatchServer <folder> [http://127.0.0.1:port]");
            Environment.ExitCode = 2;
            return;
        }

        await using WebApplication app = await StartAsync(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:8080");
        Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " at " + BaseUrl(app));
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts serving the folder; port 0 picks a free port, which BaseUrl then gives.</summary>
    public static async Task<WebApplication> StartAsync(string folder, string url = "http://127.0.0.1:0")
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        WebApplication app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>The address the server listens on, ending with a slash.</summary>
    public static string BaseUrl(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";
}
