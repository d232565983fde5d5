/*
 * Downloads images over HTTP, decodes them into frozen WPF bitmaps and keeps them in a
 * process-wide cache keyed by URL string. One shared instance owns the HttpClient and the cache
 * dictionary, so every caller sees the same cached bitmaps. LoadImageAsync checks the cache, then
 * downloads, decodes, freezes and stores the image, and PreloadImageAsync goes through it too.
 * Failures are logged and returned as null rather than thrown.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace BrireVo.Client.Services;

/// <summary>
/// Service for loading and caching images from URLs
/// </summary>
public class ImageLoadingService
{
    private static readonly ImageLoadingService _instance = new();
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Keyed by the exact URL string. The decode width is not part of the key, so a URL first
    /// loaded at one width returns that same bitmap for any later requested width.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitmapImage> _imageCache = new();

    private ImageLoadingService()
    {
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Get singleton instance
    /// </summary>
    public static ImageLoadingService Instance => _instance;

    /// <summary>
    /// Load image from URL and cache it
    /// </summary>
    public async Task<BitmapImage?> LoadImageAsync(string imageUrl, int? decodePixelWidth = null)
    {
        try
        {
            if (string.IsNullOrEmpty(imageUrl))
            {
                Log.Warning("[ImageLoader] Image URL is null or empty");
                return null;
            }

            // Check cache first
            if (_imageCache.TryGetValue(imageUrl, out var cachedImage))
            {
                Log.Debug("[ImageLoader] ✓ Image loaded from cache: {Url}", imageUrl);
                return cachedImage;
            }

            Log.Information("[ImageLoader] Loading image from URL: {Url}", imageUrl);

            // Download image data
            var imageData = await _httpClient.GetByteArrayAsync(imageUrl);

            if (imageData == null || imageData.Length == 0)
            {
                Log.Error("[ImageLoader] Downloaded image is empty from: {Url}", imageUrl);
                return null;
            }

            Log.Debug("[ImageLoader] Image downloaded successfully: {Size} bytes", imageData.Length);

            // Create BitmapImage from downloaded data
            var bitmapImage = new BitmapImage();
            using (var memoryStream = new MemoryStream(imageData))
            {
                bitmapImage.BeginInit();
                // OnLoad makes EndInit read the whole stream into the bitmap, which is what lets
                // the MemoryStream be disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;

                // Decode to specific pixel width if provided (optimization for large images)
                if (decodePixelWidth.HasValue && decodePixelWidth.Value > 0)
                {
                    // Only positive widths apply, so null, 0 or -5 leave the image at full size.
                    // With no DecodePixelHeight set, WPF scales the height to keep the aspect
                    // ratio.
                    bitmapImage.DecodePixelWidth = decodePixelWidth.Value;
                    Log.Debug("[ImageLoader] Decode pixel width set to: {Width}", decodePixelWidth);
                }

                bitmapImage.StreamSource = memoryStream;
                bitmapImage.EndInit();
            }

            // Freeze for thread safety (prevents UI thread issues)
            bitmapImage.Freeze();

            // Cache the image
            _imageCache.TryAdd(imageUrl, bitmapImage);
            Log.Information("[ImageLoader] ✓ Image cached: {Url}", imageUrl);

            // If two calls race on the same uncached URL, each one downloads the image. TryAdd
            // keeps only the first bitmap added, and the other caller still returns its own
            // uncached copy.
            return bitmapImage;
        }
        catch (HttpRequestException ex)
        {
            Log.Error(ex, "[ImageLoader] HTTP request failed for URL: {Url}", imageUrl);
            return null;
        }
        catch (TaskCanceledException ex)
        {
            // Timeouts from the ten-second HttpClient limit arrive here, since the download passes
            // no cancellation token of its own.
            Log.Error(ex, "[ImageLoader] Request timeout for URL: {Url}", imageUrl);
            return null;
        }
        catch (Exception ex)
        {
            // Anything else ends here and also yields null, such as a malformed URL or bytes that
            // cannot be decoded as an image.
            Log.Error(ex, "[ImageLoader] Failed to load image from URL: {Url}", imageUrl);
            return null;
        }
    }

    /// <summary>
    /// Clear image cache
    /// </summary>
    public void ClearCache()
    {
        // Bitmaps already handed out stay valid for their holders. Only later loads download
        // again.
        _imageCache.Clear();
        Log.Information("[ImageLoader] Image cache cleared");
    }

    /// <summary>
    /// Remove specific image from cache
    /// </summary>
    public void RemoveFromCache(string imageUrl)
    {
        // A URL that is not cached is a silent no-op.
        if (_imageCache.TryRemove(imageUrl, out _))
        {
            Log.Debug("[ImageLoader] Image removed from cache: {Url}", imageUrl);
        }
    }

    /// <summary>
    /// Get cache size (number of cached images)
    /// </summary>
    public int GetCacheCount()
    {
        return _imageCache.Count;
    }

    /// <summary>
    /// Preload image without waiting for result
    /// </summary>
    public async Task PreloadImageAsync(string imageUrl, int? decodePixelWidth = null)
    {
        // Skips URLs that are already cached. Otherwise the returned task completes only when the
        // load has cached the image or failed.
        if (string.IsNullOrEmpty(imageUrl) || _imageCache.ContainsKey(imageUrl))
            return;

        _ = await LoadImageAsync(imageUrl, decodePixelWidth);
    }

    /// <summary>
    /// Create placeholder image for fallback display
    /// </summary>
    public BitmapImage? GetPlaceholderImage()
    {
        try
        {
            // Builds a new bitmap on each call and does not store it in the URL cache.
            var placeholder = new BitmapImage();
            placeholder.BeginInit();
            placeholder.UriSource = new Uri("pack://application:,,,/Assets/placeholder.png", UriKind.Absolute);
            // OnLoad makes EndInit read the packed resource at once, so a missing resource throws
            // inside this try and the method returns null.
            placeholder.CacheOption = BitmapCacheOption.OnLoad;
            placeholder.EndInit();
            placeholder.Freeze();
            return placeholder;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ImageLoader] Failed to create placeholder image");
            return null;
        }
    }
}
