/*
 * Wraps a loaded Windows PDF document and renders its pages to frozen WPF bitmaps. OpenAsync loads
 * the file and rejects password-protected documents, and page sizes are read on demand and kept
 * per index. RenderAsync returns a cached bitmap, joins a render already running for the same key,
 * or starts a new one. Renders take a one-slot semaphore around document access, decode on the
 * thread pool, and can be stored in a least-recently-used cache of at most 28 bitmaps.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BrontoPDF;

public sealed class PdfSource
{
	const int CacheCapacity = 28;

	public string FilePath { get; }
	public int PageCount { get; }

	readonly PdfDocument _doc;
	/// <summary>
	/// Null for a page until PageSize first reads it.
	/// </summary>
	readonly Size?[] _sizes;
	readonly SemaphoreSlim _renderLock = new(1, 1);
	readonly Dictionary<RenderKey, BitmapSource> _cache = new();
	/// <summary>
	/// The most recently used key is at the front, and eviction takes from the back.
	/// </summary>
	readonly LinkedList<RenderKey> _lru = new();
	/// <summary>
	/// Requests for the same key share one task; the entry is removed when the task ends, whether
	/// it succeeded or failed.
	/// </summary>
	readonly Dictionary<RenderKey, Task<BitmapSource?>> _pending = new();

	/// <summary>
	/// Cache entries are keyed per page, pixel width and background, so one page rendered at two
	/// widths takes two slots.
	/// </summary>
	readonly record struct RenderKey(int Page, int Width, bool Transparent);

	PdfSource(string path, PdfDocument doc)
	{
		FilePath = path;
		_doc = doc;
		PageCount = (int)doc.PageCount;
		_sizes = new Size?[PageCount];
	}

	public static async Task<PdfSource> OpenAsync(string path)
	{
		var file = await StorageFile.GetFileFromPathAsync(path);
		var doc = await PdfDocument.LoadFromFileAsync(file);
		if (doc.IsPasswordProtected) throw new InvalidDataException(Strings.Get("errors.passwordProtected"));
		return new PdfSource(path, doc);
	}

	public Size PageSize(int index)
	{
		if (_sizes[index] is { } cached) return cached;
		var page = _doc.GetPage((uint)index);
		try
		{
			var s = page.Size;
			// Clamping to at least 1 keeps Aspect and the render height from dividing by zero.
			var size = new Size(Math.Max(1, s.Width), Math.Max(1, s.Height));
			_sizes[index] = size;
			return size;
		}
		finally { page.Dispose(); }
	}

	public double Aspect(int index)
	{
		var s = PageSize(index);
		return s.Width / s.Height;
	}

	public Task<BitmapSource?> RenderAsync(int index, int pixelWidth, bool useCache = true, bool transparent = false)
	{
		// Out-of-range pages and widths below 1 give a completed null result instead of an
		// exception.
		if (index < 0 || index >= PageCount || pixelWidth < 1) return Task.FromResult<BitmapSource?>(null);
		// The cap is applied before keying, so every wider request shares the 8192 entry.
		pixelWidth = Math.Min(pixelWidth, 8192);
		var key = new RenderKey(index, pixelWidth, transparent);
		if (_cache.TryGetValue(key, out var cached))
		{
			_lru.Remove(key);
			_lru.AddFirst(key);
			return Task.FromResult<BitmapSource?>(cached);
		}
		// A request with useCache false can join a pending render that does cache, and the
		// reverse.
		if (_pending.TryGetValue(key, out var pending)) return pending;
		var task = RenderCoreAsync(key, useCache);
		_pending[key] = task;
		return task;
	}

	async Task<BitmapSource?> RenderCoreAsync(RenderKey key, bool useCache)
	{
		// Any failure during render or decode yields null.
		try
		{
			var png = new MemoryStream();
			// The semaphore admits one page render at a time; decoding comes after its release so
			// the next render can begin.
			await _renderLock.WaitAsync();
			try
			{
				var page = _doc.GetPage((uint)key.Page);
				try
				{
					var size = PageSize(key.Page);
					// Height follows the page aspect: a 612 by 792 page at width 1000 gives 1000 ×
					// 792 / 612 = 1294.1, rounded to 1294.
					var options = new PdfPageRenderOptions
					{
						DestinationWidth = (uint)key.Width,
						DestinationHeight = (uint)Math.Max(1, Math.Round(key.Width * size.Height / size.Width)),
					};
					// A transparent page lets the slide view's own white host show through.
					if (key.Transparent) options.BackgroundColor = Windows.UI.Color.FromArgb(0, 255, 255, 255);
					var buffer = new InMemoryRandomAccessStream();
					try
					{
						await page.RenderToStreamAsync(buffer, options);
						// Rewinding lets the copy read the rendered image from its start.
						buffer.Seek(0);
						await buffer.AsStreamForRead().CopyToAsync(png);
					}
					finally { buffer.Dispose(); }
				}
				finally { page.Dispose(); }
			}
			finally { _renderLock.Release(); }
			// Freezing the bitmap inside Decode lets it be used on the UI thread after being built
			// on a pool thread.
			var bitmap = await Task.Run(() => Decode(png.ToArray()));
			if (useCache)
			{
				_cache[key] = bitmap;
				_lru.AddFirst(key);
				// Entries are evicted from the back until at most 28 remain.
				while (_lru.Count > CacheCapacity)
				{
					_cache.Remove(_lru.Last!.Value);
					_lru.RemoveLast();
				}
			}
			return bitmap;
		}
		catch { return null; }
		finally { _pending.Remove(key); }

		static BitmapSource Decode(byte[] png)
		{
			var image = new BitmapImage();
			image.BeginInit();
			// OnLoad reads the whole stream during EndInit, so the image does not depend on the
			// stream afterwards.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = new MemoryStream(png);
			image.EndInit();
			image.Freeze();
			return image;
		}
	}
}
