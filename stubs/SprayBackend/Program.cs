// Stand-in for the spray web service that 003 (ZaldetiaBackendClient) uploads sprays to and
// downloads them from, kept in memory:
//   POST /sprays/upload  {"png_base64": ...} stores the image, answers {"spray_id": ...} (the
//                        lowercase hex SHA-256 of its bytes).
//   GET /sprays/{id}     the stored bytes.
// Unknown ids and bad bodies answer an error status with {"error": ...}.
// Start: dotnet run --project stubs/SprayBackend -- --urls http://127.0.0.1:5080
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SprayBackend
{
    public static class SprayService
    {
        public static void Main(string[] args) => Create(args).Run();

        /// <summary>The service, not yet started; it listens where --urls says.</summary>
        public static WebApplication Create(string[] args)
        {
            var sprays = new ConcurrentDictionary<string, byte[]>();
            WebApplication app = WebApplication.Create(args);
            app.MapPost("/sprays/upload", async (HttpRequest request) =>
            {
                byte[] bytes;
                try
                {
                    using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
                    bytes = Convert.FromBase64String(body.RootElement.GetProperty("png_base64").GetString() ?? "");
                }
                catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException || e is System.Collections.Generic.KeyNotFoundException)
                {
                    return Results.BadRequest(new { error = "invalid_body" });
                }
                if (bytes.Length == 0)
                    return Results.BadRequest(new { error = "empty_image" });
                string id = Convert.ToHexStringLower(SHA256.HashData(bytes));
                sprays[id] = bytes;
                return Results.Ok(new { spray_id = id });
            });
            app.MapGet("/sprays/{id}", (string id) => sprays.TryGetValue(id, out byte[] bytes)
                ? Results.Bytes(bytes, "application/octet-stream")
                : Results.NotFound(new { error = "spray_not_found" }));
            return app;
        }
    }
}
