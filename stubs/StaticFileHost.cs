// Stand-in for the update server: the static file host (CDN) that the client downloads from.
// It serves one folder's files over HTTP on 127.0.0.1 through ASP.NET Core's static file middleware.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Logging;

namespace ApplicationUpdater.Stubs
{
    public sealed class StaticFileHost : IDisposable
    {
        private readonly WebApplication app;

        /// <summary>
        /// The root URL, such as http://127.0.0.1:5123; with port 0 the port is a free one.
        /// </summary>
        public string Url { get; }

        public StaticFileHost(string folder, int port = 0)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Logging.ClearProviders();

            app = builder.Build();
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder), ExclusionFilters.None),
                ServeUnknownFileTypes = true
            });
            app.StartAsync().GetAwaiter().GetResult();

            Url = app.Urls.First();
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
