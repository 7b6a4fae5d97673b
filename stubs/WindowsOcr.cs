// A plain stand-in for Windows' own OCR API, which only Windows has. It is compiled off Windows so
// that the program builds there; it holds only the members OverlayApp calls. It reports that no
// recognizer is installed, so ReadOcr ends in its OcrMissing message; nothing past that is reached,
// and those members throw PlatformNotSupportedException.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System {
    public static class WindowsRuntimeSystemExtensions {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> operation, CancellationToken token) { throw new PlatformNotSupportedException(); }
    }
}

namespace Windows.Foundation {
    public interface IAsyncOperation<T> { }
}

namespace Windows.Globalization {
    public sealed class Language {
        public string LanguageTag { get; }
        public string DisplayName { get; }
    }
}

namespace Windows.Storage.Streams {
    public interface IRandomAccessStream : IDisposable { }
}

namespace Windows.Storage {
    public enum FileAccessMode { Read }

    public sealed class StorageFile {
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) { throw new PlatformNotSupportedException(); }
        public IAsyncOperation<Streams.IRandomAccessStream> OpenAsync(FileAccessMode mode) { throw new PlatformNotSupportedException(); }
    }
}

namespace Windows.Graphics.Imaging {
    public sealed class BitmapDecoder {
        public static IAsyncOperation<BitmapDecoder> CreateAsync(Storage.Streams.IRandomAccessStream stream) { throw new PlatformNotSupportedException(); }
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() { throw new PlatformNotSupportedException(); }
    }

    public sealed class SoftwareBitmap : IDisposable {
        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr {
    public sealed class OcrLine {
        public string Text { get; }
    }

    public sealed class OcrResult {
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine {
        public static IReadOnlyList<Globalization.Language> AvailableRecognizerLanguages { get { return new Globalization.Language[0]; } }
        public static uint MaxImageDimension { get { throw new PlatformNotSupportedException(); } }
        public static OcrEngine TryCreateFromLanguage(Globalization.Language language) { return null; }
        public IAsyncOperation<OcrResult> RecognizeAsync(Graphics.Imaging.SoftwareBitmap bitmap) { throw new PlatformNotSupportedException(); }
    }
}
