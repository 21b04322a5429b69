/*
 * Decodes an HTTP response body into a 32-bit RGBA ImageSharp image.
 */
using Flurl.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Core.Helpers;

public static class FlurlRequestExtensions
{
    /// <summary>
    /// Loads the response body as an image.
    /// </summary>
    public static async Task<Image<Rgba32>?> GetRgba32ImageAsync(this IFlurlRequest request, CancellationToken ct = default)
    {
        // await using disposes the stream once decoding is done; the returned image belongs to the
        // caller, who must dispose it.
        await using var stream = await request.GetStreamAsync(ct);
        return await Image.LoadAsync<Rgba32>(stream, ct);
    }
}
