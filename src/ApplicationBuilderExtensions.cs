/*
 * Wires a tus resumable-upload service into an ASP.NET Core pipeline. It registers a permissive
 * CORS policy and optionally rewrites "/files" requests under a configured proxy prefix. It then
 * mounts tusdotnet on a disk store in the "files" directory and adds middleware that streams a
 * stored upload back as a download. Uploads and downloads share that directory and the same rule:
 * a matching apiKey header or an authenticated user. Order matters: CORS and the rewrite run
 * before UseTus, and the download middleware only sees requests the tus middleware passes on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using tusdotnet;
using tusdotnet.Helpers;
using tusdotnet.Models;
using tusdotnet.Models.Configuration;
using tusdotnet.Models.Expiration;
using tusdotnet.Stores;
using System.IO;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using tusdotnet.Interfaces;

namespace GALREVAN.FileUploadTusIntegration.Business
{
    public static class ApplicationBuilderExtensions
    {
        public static IApplicationBuilder ConfigTusFiles(this IApplicationBuilder app, IConfiguration configuration)
        {
            // Starts from tusdotnet's list of tus response headers a browser script must be
            // allowed to read. Content-Disposition is added so clients can also read the filename
            // set by the download branch below.
            var exposedHeadersList = CorsHelper.GetExposedHeaders().ToList();
            exposedHeadersList.Add(HeaderNames.ContentDisposition);

            app.UseCors(builder =>
            {
                builder.AllowAnyHeader()
                       .AllowAnyMethod()
                       .AllowAnyOrigin()
                       .WithExposedHeaders(exposedHeadersList.ToArray()); // Thêm header tùy chỉnh
            });

            // Falls back to an empty string when unset, so every concatenation below yields a
            // plain "/files".
            var proxyPath = configuration["ApiSettings:ProxyPath"] ?? "";

            if (!string.IsNullOrEmpty(proxyPath))
            {
                app.Use(async (context, next) =>
                {
                    // With ProxyPath "/api", a request to "/files/abc" becomes "/api/files/abc",
                    // matching both UrlPath and the download prefix. A path already starting with
                    // "/api/files" does not start with "/files", so it is not rewritten twice.
                    if (context.Request.Path.StartsWithSegments("/files", out var remainingPath))
                    {
                        context.Request.Path = new PathString(proxyPath + "/files" + remainingPath);
                    }

                    await next();
                });
            }

            // Uploads expire 60 minutes after creation. The tus middleware then refuses them, but
            // their files stay on disk until a cleanup run removes them.
            app.UseTus(ctx => new DefaultTusConfiguration
            {
                Store = new TusDiskStore("files", true),
                UrlPath = proxyPath + "/files",
                MaxAllowedUploadSizeInBytes = int.MaxValue,
                MaxAllowedUploadSizeInBytesLong = long.MaxValue,
                Expiration = new AbsoluteExpiration(TimeSpan.FromMinutes(60)),
                Events = new Events
                {
                    OnAuthorizeAsync = eventContext =>
                    {
                        // Check Authorization header
                        var headers = eventContext.HttpContext.Request.Headers;
                        // A header equal to the configured password authorizes the request without
                        // checking the user; otherwise the next step requires an authenticated
                        // identity.
                        if (headers.ContainsKey("apiKey"))
                        {
                            if (headers["apiKey"].ToString() == configuration["Authentication:APIKey:Password"])
                            {
                                return Task.CompletedTask;
                            }
                        }

                        var identity = eventContext.HttpContext.User.Identity;
                        if (identity is null || !identity.IsAuthenticated)
                        {
                            // Failing here makes tusdotnet answer 401 and skip the requested
                            // operation.
                            eventContext.FailRequest(System.Net.HttpStatusCode.Unauthorized);
                        }
                        return Task.CompletedTask;
                    },

                    // User can tell if a certain upload should be allowed or stopped before it begins.
                    OnBeforeCreateAsync = _ =>
                    {
                        return Task.CompletedTask;
                    },

                    // During upload OnBeforeDelete will be called right before a file is deleted.
                    OnBeforeDeleteAsync = _ =>
                    {
                        return Task.CompletedTask;
                    },

                    // OnFileComplete is called when a file has been completely uploaded.
                    // Called even if AllowOverwritePart is set to false and a chunk is uploaded to an already completed file.
                    OnFileCompleteAsync = async context =>
                    {

                        // A second store instance over the same directory, used only for cleanup.
                        // Cleanup therefore runs each time an upload completes rather than on a
                        // timer.
                        var store = new TusDiskStore("files", true);

                        // Remove expired files
                        await store.RemoveExpiredFilesAsync(context.CancellationToken);

                        // Lists every file in the directory, including the store's side files, so
                        // each one is judged separately by its own last write time.
                        var files = Directory.GetFiles("files");

                        // Remove files older than 60 minutes
                        foreach (var file in files)
                        {
                            // Get last modified time of the file
                            var lastWriteTime = System.IO.File.GetLastWriteTime(file);

                            // If the file is older than 60 minutes, delete it
                            if (lastWriteTime < DateTime.Now.AddMinutes(-60))
                            {
                                // A failed delete is logged and skipped, so one locked file
                                // neither stops the loop nor fails the completed upload.
                                try
                                {
                                    System.IO.File.Delete(file);
                                }
                                catch (Exception ex)
                                {
                                    Serilog.Log.Error("Error deleting file " + file + ": " + ex.Message);
                                }
                            }
                        }
                    }
                    ,

                    // Called when a file is deleted.
                    // Also called when a create extension request fails.
                    // Also called when a terminate extension request succeeds.
                    OnDeleteCompleteAsync = _ =>
                    {
                        return Task.CompletedTask;
                    },
                    OnCreateCompleteAsync = _ =>
                    {
                        return Task.CompletedTask;
                    }
                }
            });

            // Serve the files from the disk store
            app.Use(async (context, next) =>
            {
                // Ordinal, case-sensitive match. For "/api/files/abc123" with ProxyPath "/api",
                // remainingPath is "/abc123" and fileId becomes "abc123".
                if (context.Request.Path.StartsWithSegments(new PathString(proxyPath + "/files"), StringComparison.Ordinal, out var remainingPath))
                {
                    var fileId = remainingPath.Value.TrimStart('/');
                    // A bare "/files" request has no id and falls through to the next middleware.
                    if (!string.IsNullOrEmpty(fileId))
                    {
                        // Same rule as OnAuthorizeAsync: pass with a matching apiKey header or an
                        // authenticated user, else 401 with no body.
                        if (context.Request.Headers["apiKey"].ToString() != configuration["Authentication:APIKey:Password"] && context.User.Identity?.IsAuthenticated != true)
                        {
                            context.Response.StatusCode = 401;
                            return;
                        }

                        var store = new TusDiskStore("files", true);
                        var file = await store.GetFileAsync(fileId, context.RequestAborted);

                        // An id unknown to the store produces a 404 with a plain-text message.
                        if (file == null)
                        {
                            context.Response.StatusCode = 404;
                            await context.Response.WriteAsync($"File with id {fileId} was not found.", context.RequestAborted);
                            return;
                        }

                        var metadata = await file.GetMetadataAsync(context.RequestAborted);

                        // Uses the contentType upload metadata, decoded as UTF-8, or a generic
                        // binary type when the client sent none.
                        context.Response.ContentType = metadata.ContainsKey("contentType")
                                                            ? metadata["contentType"].GetString(System.Text.Encoding.UTF8)
                                                            : "application/octet-stream";

                        // Always marks the response as a download, and adds a filename only when
                        // the upload carried "name" metadata.
                        context.Response.Headers.ContentDisposition = "attachment";
                        if (metadata.ContainsKey("name"))
                        {
                            var fileName = metadata["name"].GetString(System.Text.Encoding.UTF8);
                            context.Response.Headers.ContentDisposition = $"attachment; filename=\"{fileName}\"";
                        }

                        var fileStream = await file.GetContentAsync(context.RequestAborted);
                        // The finally block disposes the stream even when the copy throws, for
                        // example when the client aborts and RequestAborted cancels it.
                        try
                        {
                            await fileStream.CopyToAsync(context.Response.Body, context.RequestAborted);
                        }
                        finally
                        {
                            if (fileStream != null)
                            {
                                await fileStream.DisposeAsync();
                            }
                        }
                    }
                    else
                    {
                        await next();
                    }
                }
                else
                {
                    // Paths outside the prefix continue to the rest of the pipeline untouched.
                    await next();
                }
            });

            // Returns the same builder so further registrations can be chained.
            return app;
        }
    }
}
