// Stand-in for the tusdotnet package, which no registry here serves: a small tus 1.0.0 server on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using tusdotnet.Interfaces;
using tusdotnet.Models;
using tusdotnet.Models.Configuration;
using tusdotnet.Stores;

namespace tusdotnet
{
    public static class TusApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseTus(this IApplicationBuilder app, Func<HttpContext, DefaultTusConfiguration> configurationFactory)
        {
            return app.Use((context, next) => Handle(context, next, configurationFactory(context)));
        }

        private static async Task Handle(HttpContext context, Func<Task> next, DefaultTusConfiguration config)
        {
            var events = config.Events;
            var request = context.Request;
            var headers = context.Response.Headers;
            var method = request.Method;
            var id = request.Path.StartsWithSegments(config.UrlPath, out var rest) ? rest.Value.Trim('/') : null;
            // Only a POST to the base path, or HEAD, PATCH or DELETE on an id, is handled here, so
            // OPTIONS falls through to the next middleware; tusdotnet itself answers OPTIONS with
            // its version and extension headers.
            if (id == null || (id == "" ? method != "POST" : method != "HEAD" && method != "PATCH" && method != "DELETE"))
            {
                await next();
                return;
            }

            // The client's own Tus-Resumable header is never checked in this stub, whereas
            // tusdotnet rejects an unsupported version with 412.
            headers["Tus-Resumable"] = "1.0.0";
            var status = await Run(events.OnAuthorizeAsync, context, 0);
            if (status == 0 && id == "")
            {
                status = !long.TryParse(request.Headers["Upload-Length"], out var length) || length < 0 ? 400
                    : length > (config.MaxAllowedUploadSizeInBytesLong ?? config.MaxAllowedUploadSizeInBytes) ? 413
                    : await Run(events.OnBeforeCreateAsync, context, 0);
                if (status == 0)
                {
                    var expires = (DateTimeOffset.UtcNow + config.Expiration.Timeout).ToString("R");
                    headers.Location = config.UrlPath + "/" + await config.Store.CreateFileAsync(length, expires, request.Headers["Upload-Metadata"], context.RequestAborted);
                    headers["Upload-Expires"] = expires;
                    status = await Run(events.OnCreateCompleteAsync, context, 201);
                }
            }
            else if (status == 0)
            {
                var file = (TusDiskFile)await config.Store.GetFileAsync(id, context.RequestAborted);
                if (file == null || file.IsExpired)
                {
                    status = 404;
                }
                else if (method == "DELETE")
                {
                    status = await Run(events.OnBeforeDeleteAsync, context, 0);
                    if (status == 0)
                    {
                        file.Delete();
                        status = await Run(events.OnDeleteCompleteAsync, context, 204);
                    }
                }
                else if (method == "HEAD")
                {
                    status = 200;
                    headers.CacheControl = "no-store";
                    headers["Upload-Length"] = file.Info[0];
                    headers["Upload-Metadata"] = file.Info[2];
                }
                else if (request.Headers["Upload-Offset"] != file.Offset.ToString())
                {
                    status = 409;
                }
                else
                {
                    context.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize = file.Length - file.Offset;

                    // The PATCH body is appended whatever its Content-Type, while tusdotnet
                    // requires application/offset+octet-stream.
                    using (var stream = new FileStream(file.Path, FileMode.Append))
                    {
                        await request.Body.CopyToAsync(stream, context.RequestAborted);
                    }

                    headers["Upload-Expires"] = file.Info[1];
                    status = file.Offset == file.Length ? await Run(events.OnFileCompleteAsync, context, 204) : 204;
                }

                headers["Upload-Offset"] = file?.Offset.ToString();
            }

            context.Response.StatusCode = status;
        }

        private static async Task<int> Run(Func<TusEventContext, Task> handler, HttpContext httpContext, int status)
        {
            var eventContext = new TusEventContext { HttpContext = httpContext };
            await (handler?.Invoke(eventContext) ?? Task.CompletedTask);
            return (int?)eventContext.FailStatus ?? status;
        }
    }
}

namespace tusdotnet.Helpers
{
    public static class CorsHelper
    {
        public static IEnumerable<string> GetExposedHeaders() => ["Tus-Resumable", "Upload-Offset", "Upload-Length", "Upload-Metadata", "Upload-Expires", "Location"];
    }
}

namespace tusdotnet.Interfaces
{
    public interface ITusFile
    {
        Task<Dictionary<string, Metadata>> GetMetadataAsync(CancellationToken cancellationToken);

        Task<Stream> GetContentAsync(CancellationToken cancellationToken);
    }
}

namespace tusdotnet.Models
{
    public class DefaultTusConfiguration
    {
        public TusDiskStore Store;
        public string UrlPath;
        public int? MaxAllowedUploadSizeInBytes;
        public long? MaxAllowedUploadSizeInBytesLong;
        public Expiration.AbsoluteExpiration Expiration;
        public Events Events;
    }

    public class Metadata(byte[] bytes)
    {
        public string GetString(Encoding encoding) => encoding.GetString(bytes);

        internal static Dictionary<string, Metadata> Parse(string header) => header.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Trim().Split(' ')).ToDictionary(pair => pair[0], pair => new Metadata(Convert.FromBase64String(pair.Length > 1 ? pair[1] : "")));
    }
}

namespace tusdotnet.Models.Configuration
{
    public class Events
    {
        public Func<TusEventContext, Task> OnAuthorizeAsync, OnBeforeCreateAsync, OnCreateCompleteAsync,
            OnBeforeDeleteAsync, OnDeleteCompleteAsync, OnFileCompleteAsync;
    }

    public class TusEventContext
    {
        internal HttpStatusCode? FailStatus;

        public HttpContext HttpContext { get; init; }

        public CancellationToken CancellationToken => HttpContext.RequestAborted;

        public void FailRequest(HttpStatusCode status) => FailStatus = status;
    }
}

namespace tusdotnet.Models.Expiration
{
    public record AbsoluteExpiration(TimeSpan Timeout);
}

namespace tusdotnet.Stores
{
    // An upload is a data file named by its id, beside "{id}.info": length, expiry, Upload-Metadata.
    public class TusDiskStore(string directory, bool deletePartsOnConcatenation)
    {
        /// <summary>
        /// The deletePartsOnConcatenation argument is ignored, because this stub has no
        /// concatenation support, unlike tusdotnet's disk store.
        /// </summary>
        private readonly string directory = Directory.CreateDirectory(directory).FullName;

        public Task<ITusFile> GetFileAsync(string id, CancellationToken cancellationToken)
        {
            var path = Path.Combine(directory, id);
            return Task.FromResult<ITusFile>(File.Exists(path) && File.Exists(path + ".info") ? new TusDiskFile(path) : null);
        }

        public Task<int> RemoveExpiredFilesAsync(CancellationToken cancellationToken)
        {
            var expired = Directory.GetFiles(directory, "*.info").Select(info => new TusDiskFile(info[..^5])).Where(file => file.IsExpired).ToList();
            expired.ForEach(file => file.Delete());
            return Task.FromResult(expired.Count);
        }

        internal async Task<string> CreateFileAsync(long length, string expires, string metadata, CancellationToken cancellationToken)
        {
            var id = Guid.NewGuid().ToString("N");
            File.Create(Path.Combine(directory, id)).Dispose();
            await File.WriteAllTextAsync(Path.Combine(directory, id + ".info"), $"{length}\n{expires}\n{metadata}", cancellationToken);
            return id;
        }
    }

    internal class TusDiskFile(string path) : ITusFile
    {
        internal readonly string[] Info = File.ReadAllText(path + ".info").Split('\n', 3);

        internal string Path => path;

        internal long Length => long.Parse(Info[0]);

        internal long Offset => File.Exists(path) ? new FileInfo(path).Length : 0;

        internal bool IsExpired => Offset < Length && DateTimeOffset.Parse(Info[1]) < DateTimeOffset.UtcNow;

        public Task<Dictionary<string, Metadata>> GetMetadataAsync(CancellationToken cancellationToken) => Task.FromResult(Metadata.Parse(Info[2]));

        public Task<Stream> GetContentAsync(CancellationToken cancellationToken) => Task.FromResult<Stream>(File.OpenRead(path));

        internal void Delete()
        {
            File.Delete(path);
            File.Delete(path + ".info");
        }
    }
}
