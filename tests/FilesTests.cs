/*
 * Exercises the upload service end to end through an in-memory test host. Each upload is a POST to
 * /files followed by one PATCH to the returned Location, and it is read back with GET requests
 * that carry the apiKey header. All requests come from one builder whose fixed headers and body
 * make every upload exactly five bytes long. The tests cover authorization, the download's name
 * and type, termination, removal of old files, a proxy path prefix and the exposed CORS headers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GALREVAN.FileUploadTusIntegration.Tests
{
    public class FilesTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Every request gets the same headers and five-byte body whatever its method, so
        /// Upload-Length 5 and Upload-Offset 0 let a single PATCH fill the whole upload.
        /// </summary>
        private static HttpRequestMessage Tus(HttpMethod method, string url, string apiKey = "change-me", string metadata = "")
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Add("apiKey", apiKey);
            request.Headers.Add("Upload-Length", "5");
            request.Headers.Add("Upload-Offset", "0");
            request.Headers.Add("Upload-Metadata", metadata);
            request.Content = new StringContent("hello");
            return request;
        }

        /// <summary>
        /// The default metadata carries a name and a content type, which AssertDownloaded expects
        /// back on the download. Neither the POST nor the PATCH result is checked here.
        /// </summary>
        private static async Task<string> Upload(HttpClient client, string metadata = "name YS50eHQ=,contentType dGV4dC9wbGFpbg==")
        {
            // The Location header is a path, not an absolute URL, and every later request for this
            // upload uses it as its URL.
            var location = (await client.SendAsync(Tus(HttpMethod.Post, "/files", metadata: metadata))).Headers.Location.ToString();
            await client.SendAsync(Tus(HttpMethod.Patch, location));
            return location;
        }

        private static async Task AssertDownloaded(HttpClient client, string url)
        {
            // A GET without the apiKey header must be refused before the keyed GET is tried.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(url)).StatusCode);
            var response = await client.SendAsync(Tus(HttpMethod.Get, url));
            Assert.Equal("hello", await response.Content.ReadAsStringAsync());
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("attachment; filename=\"a.txt\"", response.Content.Headers.ContentDisposition.ToString());
        }

        [Fact]
        public async Task UploadIsDownloadedWithItsNameAndType()
        {
            var client = factory.CreateClient();
            await AssertDownloaded(client, await Upload(client));
            // This upload has a content type but no name, so the download is expected to be a bare
            // attachment with no filename.
            Assert.Equal("attachment", (await client.SendAsync(Tus(HttpMethod.Get, await Upload(client, "contentType dGV4dC9odG1s")))).Content.Headers.ContentDisposition.ToString());
        }

        [Fact]
        public async Task TusRequestWithoutTheRightApiKeyIsUnauthorized()
        {
            var response = await factory.CreateClient().SendAsync(Tus(HttpMethod.Post, "/files", "wrong"));
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task TerminatedUploadIsGone()
        {
            var client = factory.CreateClient();
            var location = await Upload(client);
            await client.SendAsync(Tus(HttpMethod.Delete, location));
            var response = await client.SendAsync(Tus(HttpMethod.Get, location));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // location[7..] drops the seven characters of "/files/", so "/files/abc" leaves the id
            // "abc" for the expected message.
            Assert.Equal($"File with id {location[7..]} was not found.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CompletedUploadDeletesOnlyFilesOlderThanAnHour()
        {
            // The test assumes uploads are stored in a "files" folder relative to the working
            // directory.
            Directory.CreateDirectory("files");
            File.WriteAllText("files/old", "");
            File.WriteAllText("files/new", "");
            // Setting "old" back 61 minutes puts it just past the one-hour limit, while "new"
            // keeps its current time.
            File.SetLastWriteTime("files/old", DateTime.Now.AddMinutes(-61));
            await Upload(factory.CreateClient());
            Assert.False(File.Exists("files/old"));
            Assert.True(File.Exists("files/new"));
        }

        [Fact]
        public async Task ProxyPathPrefixesTheLocationAndServesTheDownload()
        {
            // With ProxyPath "/api", the returned Location is expected to start with that prefix.
            var client = factory.WithWebHostBuilder(builder => builder.UseSetting("ApiSettings:ProxyPath", "/api")).CreateClient();
            var location = await Upload(client);
            await AssertDownloaded(client, location);
            // location[4..] drops the four characters of "/api", so the download must work both
            // with and without the prefix.
            await AssertDownloaded(client, location[4..]);
        }

        [Fact]
        public async Task CrossOriginRequestSeesTusHeadersAndContentDisposition()
        {
            // The id does not exist, so this shows that even a failed tus response carries the
            // CORS headers.
            var request = Tus(HttpMethod.Head, "/files/nothing");
            request.Headers.Add("Origin", "http://example.test");
            // The values are joined because the header may come back as several values.
            var exposed = string.Join(",", (await factory.CreateClient().SendAsync(request)).Headers.GetValues("Access-Control-Expose-Headers"));
            Assert.Contains("Upload-Offset", exposed);
            Assert.Contains("Content-Disposition", exposed);
        }
    }
}
