/*
 * Turns an icon reference (an application resource path, a file or relative path, or an http/https
 * URL) into a frozen ImageSource, picking the SVG or bitmap loader by extension. Convert loads
 * synchronously. LoadAsync downloads http/https images with HttpClient and hands every other
 * reference to Convert. Both share one static, lock-guarded cache keyed by BuildCacheKey, and only
 * non-null results are cached, so a failed load is retried on the next request. Failures come back
 * as null rather than exceptions.
 */
namespace Obdavex.ValueConverters;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

/// <summary>
/// 将应用图标路径、完整 URL 或远程图标地址转换为 WPF <see cref="ImageSource"/>。
/// 支持常见位图格式以及 svg、svgz 矢量图格式。
/// 以 / 开头的应用资源路径会自动转为可加载的 pack URI。
/// </summary>
public class IconPathToImageSourceConverter : IValueConverter
{
    /// <summary>
    /// Guards every read and write of ImageCache, since Convert and LoadAsync continuations can use
    /// it at the same time.
    /// </summary>
    private static readonly object CacheLock = new();
    /// <summary>
    /// Entries are never removed, so each distinct key keeps its image for the life of the process;
    /// keys compare ignoring case.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> ImageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only by LoadAsync; a download that exceeds twelve seconds throws, and LoadAsync turns
    /// that into null.
    /// </summary>
    private static readonly HttpClient RemoteImageClient = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    /// <summary>
    /// Lets at most four LoadAsync downloads run at once; later callers wait asynchronously for a
    /// slot.
    /// </summary>
    private static readonly SemaphoreSlim RemoteImageLoadGate = new(4, 4);

    private static readonly WpfDrawingSettings SvgSettings = new()
    {
        IncludeRuntime = false,
        TextAsGeometry = false,
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string pathOrUrl || string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return null;
        }

        if (!IsAvailablePath(pathOrUrl))
        {
            return null;
        }

        try
        {
            string cacheKey = BuildCacheKey(pathOrUrl);
            lock (CacheLock)
            {
                if (ImageCache.TryGetValue(cacheKey, out ImageSource? cached))
                {
                    return cached;
                }
            }

            // The choice rests on extension alone, so content served under a name without .svg or
            // .svgz goes to the bitmap loader.
            ImageSource? image = IsSvgPath(pathOrUrl)
                ? CreateSvgImageSource(pathOrUrl)
                : CreateBitmapImageSource(pathOrUrl);
            if (image != null)
            {
                lock (CacheLock)
                {
                    ImageCache[cacheKey] = image;
                }
            }

            return image;
        }
        catch
        {
            // 图标路径无效时回退为空，避免影响菜单绘制
        }

        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    public static async Task<ImageSource?> LoadAsync(string? pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl) || !IsAvailablePath(pathOrUrl))
        {
            return null;
        }

        bool isRemote = Uri.TryCreate(pathOrUrl, UriKind.Absolute, out Uri? absoluteUri)
                        && (absoluteUri.Scheme == Uri.UriSchemeHttp
                            || absoluteUri.Scheme == Uri.UriSchemeHttps);

        // Non-web references load synchronously through Convert on the calling thread; a fresh
        // instance is enough because all state is static.
        if (!isRemote)
        {
            return new IconPathToImageSourceConverter().Convert(
                pathOrUrl,
                typeof(ImageSource),
                null,
                CultureInfo.InvariantCulture) as ImageSource;
        }

        string cacheKey = BuildCacheKey(pathOrUrl);
        lock (CacheLock)
        {
            if (ImageCache.TryGetValue(cacheKey, out ImageSource? cached))
            {
                return cached;
            }
        }

        await RemoteImageLoadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again after the gate is acquired, since another call for the same URL may
            // have cached the image while this one waited.
            lock (CacheLock)
            {
                if (ImageCache.TryGetValue(cacheKey, out ImageSource? cached))
                {
                    return cached;
                }
            }

            byte[] imageBytes = await RemoteImageClient.GetByteArrayAsync(absoluteUri!).ConfigureAwait(false);
            // Decoding runs on the thread pool; the loaders freeze their results, so the image can
            // be used on the UI thread afterwards.
            ImageSource? image = await Task.Run(() => IsSvgPath(pathOrUrl)
                    ? CreateSvgImageSource(imageBytes)
                    : CreateBitmapImageSource(imageBytes))
                .ConfigureAwait(false);
            if (image != null)
            {
                lock (CacheLock)
                {
                    ImageCache[cacheKey] = image;
                }
            }

            return image;
        }
        catch
        {
            // 网络图片加载失败时回退为空，由调用方决定是否显示占位图标
        }
        finally
        {
            // Runs on every exit from the try, including the cached early return and caught
            // failures, so each acquired slot is given back.
            RemoteImageLoadGate.Release();
        }

        return null;
    }

    /// <summary>
    /// Reads from a resource path through its pack URI stream, from another absolute URI directly,
    /// or else from the raw string as a file path.
    /// </summary>
    private static ImageSource? CreateSvgImageSource(string pathOrUrl)
    {
        try
        {
            DrawingGroup? drawing = null;
            using (var reader = new FileSvgReader(SvgSettings, false))
            {
                string normalizedPath = NormalizeApplicationResourcePath(pathOrUrl);
                if (IsApplicationResourcePath(pathOrUrl.Trim()))
                {
                    using Stream? resourceStream = Application.GetResourceStream(new Uri(normalizedPath, UriKind.Absolute))?.Stream;
                    drawing = resourceStream == null ? null : reader.Read(resourceStream);
                }
                else if (Uri.TryCreate(normalizedPath, UriKind.Absolute, out Uri? absoluteUri))
                {
                    drawing = reader.Read(absoluteUri);
                }
                else
                {
                    drawing = reader.Read(pathOrUrl);
                }
            }

            if (drawing == null)
            {
                return null;
            }

            // Freezing makes the drawing and image read-only and usable across threads, which the
            // shared cache needs.
            drawing.Freeze();
            DrawingImage image = new(drawing);
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the image from converter.Drawing rather than from outputStream; a false result or
    /// missing drawing gives null.
    /// </summary>
    private static ImageSource? CreateSvgImageSource(byte[] imageBytes)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return null;
        }

        try
        {
            using MemoryStream inputStream = new(imageBytes, writable: false);
            using MemoryStream outputStream = new();
            WpfDrawingSettings settings = new()
            {
                IncludeRuntime = false,
                TextAsGeometry = false,
            };
            using StreamSvgConverter converter = new(settings);
            if (!converter.Convert(inputStream, outputStream) || converter.Drawing == null)
            {
                return null;
            }

            converter.Drawing.Freeze();
            DrawingImage image = new(converter.Drawing);
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads bytes itself where it can: an existing file from disk, or an http/https URL through a
    /// blocking WebClient download. Other references, such as pack URIs or relative paths, are left
    /// to UriSource.
    /// </summary>
    private static ImageSource? CreateBitmapImageSource(string pathOrUrl)
    {
        try
        {
            string normalizedPath = NormalizeApplicationResourcePath(pathOrUrl);

            UriKind uriKind = Uri.TryCreate(normalizedPath, UriKind.Absolute, out Uri? absoluteUri)
                ? UriKind.Absolute
                : UriKind.Relative;

            byte[]? bytes = null;
            if (absoluteUri != null)
            {
                if (absoluteUri.IsFile && File.Exists(absoluteUri.LocalPath))
                {
                    bytes = File.ReadAllBytes(absoluteUri.LocalPath);
                }
                else if (absoluteUri.Scheme == Uri.UriSchemeHttp
                         || absoluteUri.Scheme == Uri.UriSchemeHttps)
                {
                    using WebClient webClient = new();
                    bytes = webClient.DownloadData(absoluteUri);
                }
            }
            else if (Path.IsPathRooted(pathOrUrl) && File.Exists(pathOrUrl))
            {
                bytes = File.ReadAllBytes(pathOrUrl);
            }

            BitmapImage bitmap = new();
            bitmap.BeginInit();
            // OnLoad decodes fully during EndInit, so the MemoryStream is not needed afterwards
            // and the bitmap can be frozen.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // 缓存前限制解码像素宽度，减少内存占用。
            bitmap.DecodePixelWidth = 64;

            if (bytes != null && bytes.Length > 0)
            {
                bitmap.StreamSource = new MemoryStream(bytes, writable: false);
            }
            else
            {
                // A resource path arrives here as an absolute pack URI that neither branch above
                // read; a relative path such as "icons/a.png" gets a relative Uri instead.
                bitmap.UriSource = absoluteUri ?? new Uri(normalizedPath, uriKind);
            }

            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // 图标路径无效时回退为空，避免影响菜单绘制
        }

        return null;
    }

    private static ImageSource? CreateBitmapImageSource(byte[] imageBytes)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return null;
        }

        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.DecodePixelWidth = 64;
            bitmap.StreamSource = new MemoryStream(imageBytes, writable: false);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // 图标路径无效时回退为空，避免影响菜单绘制
        }

        return null;
    }

    /// <summary>
    /// For an absolute URI only its path is examined, so a query string after "icon.svg" does not
    /// hide the extension; matching ignores case.
    /// </summary>
    private static bool IsSvgPath(string pathOrUrl)
    {
        try
        {
            string path = pathOrUrl;
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out Uri? absoluteUri))
            {
                path = absoluteUri.AbsolutePath;
            }

            string extension = Path.GetExtension(path ?? string.Empty);
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            string normalized = extension.Trim().ToLowerInvariant();
            return normalized == ".svg" || normalized == ".svgz";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pre-check before loading: resource paths, non-file URIs and relative paths pass, and file
    /// URIs or rooted paths pass only if the file exists. Any exception counts as unavailable.
    /// </summary>
    private static bool IsAvailablePath(string pathOrUrl)
    {
        try
        {
            string normalized = (pathOrUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (IsApplicationResourcePath(normalized))
            {
                return true;
            }

            if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri? absoluteUri))
            {
                return !absoluteUri.IsFile || File.Exists(absoluteUri.LocalPath);
            }

            if (Path.IsPathRooted(normalized))
            {
                return File.Exists(normalized);
            }

            // 相对路径交由后续加载处理。
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lets different spellings of one icon share an entry: resource paths become pack URIs,
    /// absolute URIs use AbsoluteUri, and relative paths get forward slashes, e.g. "icons\a.png"
    /// becomes "icons/a.png".
    /// </summary>
    private static string BuildCacheKey(string pathOrUrl)
    {
        string normalized = NormalizeApplicationResourcePath(pathOrUrl);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri? absoluteUri))
        {
            return absoluteUri.AbsoluteUri;
        }

        if (Path.IsPathRooted(normalized))
        {
            return normalized;
        }

        return normalized.Replace('\\', '/');
    }

    private static string NormalizeApplicationResourcePath(string pathOrUrl)
    {
        string normalized = (pathOrUrl ?? string.Empty).Trim();
        if (!IsApplicationResourcePath(normalized))
        {
            return normalized;
        }

        return "pack://application:,,," + normalized;
    }

    /// <summary>
    /// Requires one leading "/" not followed by another "/", a backslash or "?", e.g.
    /// "/Assets/a.png" matches and "//server/a.png" does not.
    /// </summary>
    private static bool IsApplicationResourcePath(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return false;
        }

        return pathOrUrl.StartsWith("/", StringComparison.Ordinal)
               && !pathOrUrl.StartsWith("//", StringComparison.Ordinal)
               && !pathOrUrl.StartsWith("/\\", StringComparison.Ordinal)
               && !pathOrUrl.StartsWith("/?", StringComparison.Ordinal)
               && !pathOrUrl.StartsWith("pack://", StringComparison.OrdinalIgnoreCase);
    }
}
