// Stand-in for Google Drive (v3) and its sign-in, which can't be had here: about, files list
// (a parent's children, or a child by name, in pages), create (metadata or resumable upload),
// update of the content (resumable upload), get with a content link, download and delete. Files
// live in memory, one tree per account.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GoogleDriveStandIn
{
    public static class DriveStandIn
    {
        public const string FolderMimeType = "application/vnd.google-apps.folder";

        private class DriveFile
        {
            public string Id, Name, MimeType, Owner, Parent;
            public byte[] Content = new byte[0];
            public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow;
        }

        private class Upload
        {
            public DriveFile File;
            public MemoryStream Data = new MemoryStream();
        }

        /// <summary>
        /// Builds the server and, for each account, writes the token that the sign-in would have
        /// stored into the FileDataStore folder the Drive parts read (Personal/.credentials).
        /// </summary>
        public static WebApplication Create(string[] args, params string[] accounts)
        {
            var tokens = new ConcurrentDictionary<string, string>();
            var files = new ConcurrentDictionary<string, DriveFile>();
            var uploads = new ConcurrentDictionary<string, Upload>();
            foreach (var account in accounts)
                tokens[WriteToken(account)] = account;

            var app = WebApplication.CreateBuilder(args).Build();

            string User(HttpContext context)
            {
                var header = context.Request.Headers.Authorization.ToString();
                return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var user) ? user : null;
            }

            JsonObject Json(DriveFile file, HttpContext context)
            {
                var json = new JsonObject
                {
                    ["kind"] = "drive#file", ["id"] = file.Id, ["name"] = file.Name, ["mimeType"] = file.MimeType,
                    ["parents"] = new JsonArray(file.Parent), ["createdTime"] = file.Created.ToString("o"), ["modifiedTime"] = file.Modified.ToString("o"),
                };
                if (file.MimeType != FolderMimeType)
                {
                    json["size"] = file.Content.Length.ToString();
                    json["webContentLink"] = $"{context.Request.Scheme}://{context.Request.Host}/download/{file.Id}";
                }
                return json;
            }

            DriveFile FromMetadata(JsonNode metadata, string user)
            {
                return new DriveFile
                {
                    Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
                    Name = (string)metadata?["name"] ?? "Untitled",
                    MimeType = (string)metadata?["mimeType"] ?? "application/octet-stream",
                    Parent = (string)metadata?["parents"]?[0] ?? "root",
                    Owner = user,
                };
            }

            DriveFile Find(string id, string user)
            {
                return files.TryGetValue(id, out var file) && file.Owner == user ? file : null;
            }

            void Delete(DriveFile file)
            {
                foreach (var child in files.Values.Where(f => f.Owner == file.Owner && f.Parent == file.Id).ToList())
                    Delete(child);
                files.TryRemove(file.Id, out _);
            }

            app.Use(async (context, next) =>
            {
                if (User(context) == null)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                // The Google client sends its request bodies gzipped.
                if (context.Request.Headers.ContentEncoding.ToString() == "gzip")
                    context.Request.Body = new GZipStream(context.Request.Body, CompressionMode.Decompress);
                await next();
            });

            app.MapGet("/drive/v3/about", (HttpContext context) =>
                Results.Json(new JsonObject { ["kind"] = "drive#about", ["user"] = new JsonObject { ["kind"] = "drive#user", ["emailAddress"] = User(context) } }));

            // The two query forms: "'<parent>' in parents and trashed=false", with
            // " and name = '<name>'" before "and trashed", where \ and ' are escaped by a \.
            var query = new Regex(@"^'((?:[^'\\]|\\.)*)' in parents(?: and name = '((?:[^'\\]|\\.)*)')? and trashed=false$");
            app.MapGet("/drive/v3/files", (HttpContext context) =>
            {
                // Only the two query forms above match; any other q gives 400 here, whereas Drive
                // accepts its full query language.
                var match = query.Match(context.Request.Query["q"].ToString());
                if (!match.Success)
                    return Results.BadRequest();
                var unescape = new Func<string, string>(text => Regex.Replace(text, @"\\(.)", "$1"));
                var parent = unescape(match.Groups[1].Value);
                var name = match.Groups[2].Success ? unescape(match.Groups[2].Value) : null;
                var found = files.Values.Where(f => f.Owner == User(context) && f.Parent == parent && (name == null || f.Name == name))
                    .OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => (JsonNode)Json(f, context)).ToList();
                // Drive's pages hold 100 files unless pageSize asks otherwise; the token is the next offset.
                var size = int.TryParse(context.Request.Query["pageSize"], out var pageSize) ? pageSize : 100;
                var from = int.TryParse(context.Request.Query["pageToken"], out var pageToken) ? pageToken : 0;
                // Each file carries every field that Json writes; the fields parameter is ignored
                // here, unlike Drive, which returns only the fields asked for.
                var list = new JsonObject { ["kind"] = "drive#fileList", ["files"] = new JsonArray(found.Skip(from).Take(size).ToArray()) };
                if (from + size < found.Count)
                    list["nextPageToken"] = (from + size).ToString();
                return Results.Json(list);
            });

            app.MapPost("/drive/v3/files", async (HttpContext context) =>
            {
                var file = FromMetadata(await JsonNode.ParseAsync(context.Request.Body), User(context));
                files[file.Id] = file;
                return Results.Json(Json(file, context));
            });

            app.MapGet("/drive/v3/files/{id}", (HttpContext context, string id) =>
            {
                var file = Find(id, User(context));
                return file == null ? Results.NotFound() : Results.Json(Json(file, context));
            });

            app.MapDelete("/drive/v3/files/{id}", (HttpContext context, string id) =>
            {
                var file = Find(id, User(context));
                if (file == null)
                    return Results.NotFound();
                Delete(file);
                return Results.NoContent();
            });

            app.MapGet("/download/{id}", (HttpContext context, string id) =>
            {
                var file = Find(id, User(context));
                return file == null ? Results.NotFound() : Results.Bytes(file.Content, "application/octet-stream");
            });

            // A resumable upload: the metadata opens a session, whose address takes the bytes.
            IResult Session(HttpContext context, DriveFile file)
            {
                var uploadId = Guid.NewGuid().ToString("N");
                uploads[uploadId] = new Upload { File = file };
                context.Response.Headers.Location = $"{context.Request.Scheme}://{context.Request.Host}/upload/drive/v3/files?uploadType=resumable&upload_id={uploadId}";
                return Results.Ok();
            }

            app.MapPost("/upload/drive/v3/files", async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                return Session(context, FromMetadata(body.Length == 0 ? null : JsonNode.Parse(body), User(context)));
            });

            // An update keeps the file, its name and place, and takes new content.
            app.MapMethods("/upload/drive/v3/files/{id}", new[] { "PATCH" }, (HttpContext context, string id) =>
            {
                // A metadata body sent with the update is not read here, unlike Drive, which
                // applies it together with the new content.
                var file = Find(id, User(context));
                return file == null ? Results.NotFound() : Session(context, file);
            });

            app.MapPut("/upload/drive/v3/files", async (HttpContext context) =>
            {
                if (!uploads.TryGetValue(context.Request.Query["upload_id"].ToString(), out var upload))
                    return Results.NotFound();
                await context.Request.Body.CopyToAsync(upload.Data);
                // Content-Range: "bytes <first>-<last>/<total>" or "bytes */<total>".
                var range = Regex.Match(context.Request.Headers.ContentRange.ToString(), @"/(\d+|\*)$");
                if (range.Success && range.Groups[1].Value != "*" && long.Parse(range.Groups[1].Value) > upload.Data.Length)
                {
                    context.Response.Headers["Range"] = "bytes=0-" + (upload.Data.Length - 1);
                    return Results.StatusCode(308);
                }
                uploads.TryRemove(context.Request.Query["upload_id"].ToString(), out _);
                upload.File.Content = upload.Data.ToArray();
                upload.File.Modified = DateTime.UtcNow;
                files[upload.File.Id] = upload.File;
                return Results.Json(Json(upload.File, context));
            });

            return app;
        }

        /// <summary>
        /// Writes a token that stays valid for years, as GoogleWebAuthorizationBroker's
        /// FileDataStore keeps it, and returns the access token.
        /// </summary>
        private static string WriteToken(string account)
        {
            var accessToken = "stand-in-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // The Personal folder is made when missing (on Linux ~/Documents), so that the Drive
            // parts, which look it up without making it, find the same folder.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), ".credentials");
            Directory.CreateDirectory(folder);
            var token = new Dictionary<string, object>
            {
                ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = 315360000L,
                ["refresh_token"] = "stand-in-refresh", ["scope"] = "https://www.googleapis.com/auth/drive.file",
                ["Issued"] = DateTime.Now.ToString("o"), ["IssuedUtc"] = DateTime.UtcNow.ToString("o"),
            };
            System.IO.File.WriteAllText(Path.Combine(folder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + account), JsonSerializer.Serialize(token));
            return accessToken;
        }
    }
}
