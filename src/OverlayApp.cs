/*
 * Builds a translucent desktop overlay from an embedded XAML window and embedded locale strings,
 * then offers two flows. In the first, a pasted clipboard image is saved to a temporary PNG, read
 * with Windows OCR and translated; in the second, typed text is translated directly. Both flows
 * end in TranslateText, which splits text into UTF-8-limited chunks and sends each one to a web
 * translation endpoint. Shared state ties them together: busy blocks overlapping work, revision
 * discards replies to edited input, closed and the lifetime token stop work after the window
 * closes, and ocrFallback carries OCR language notes into the status line. Window geometry and
 * language choices are loaded before the UI is localized and saved on closing; a --self-test
 * argument instead runs a scripted check that writes a JSON report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

/// <summary>
/// Owns the window, its named controls and the HTTP client. Every UI access goes through the ui
/// map, so a name must be registered in the constructor before Element can find it.
/// </summary>
public sealed class OverlayApp {
    /// <summary>
    /// Outer key is a language code from Codes, inner key is a text key; Text indexes both
    /// directly, so a missing key throws KeyNotFoundException.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, string>> locales;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly Window window;
    /// <summary>
    /// Filled once in the constructor by FindName on the parsed window; the cast helpers below
    /// assume each entry has the requested control type.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> ui = new Dictionary<string, FrameworkElement>();
    readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
    readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OverlayTranslator", "window.json");
    /// <summary>
    /// Cancelled on window close so in-flight OCR and HTTP awaits end with
    /// OperationCanceledException instead of touching a closed UI.
    /// </summary>
    readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    readonly bool testing;
    public string LastOcrLanguage { get; private set; }
    /// <summary>
    /// revision is bumped whenever the text input or its language pair changes; TranslateInput
    /// compares it before and after its await to drop stale replies.
    /// </summary>
    bool busy, closed, settingsReset; int revision; string ocrFallback;
    /// <summary>
    /// Parallel arrays: Names[i] is the display name for Codes[i], and ReadOcr looks names up by
    /// the index of a code.
    /// </summary>
    static readonly string[] Codes = { "tr", "en", "de", "es", "it", "pt" };
    static readonly string[] Names = { "Türkçe", "English", "Deutsch", "Español", "Italiano", "Português" };

    T Element<T>(string name) where T : FrameworkElement { return (T)ui[name]; }
    ComboBox Picker(string name) { return Element<ComboBox>(name); }
    TextBox Box(string name) { return Element<TextBox>(name); }
    /// <summary>
    /// Returns null when the picker has no selection, which Text turns into the "tr" locale.
    /// </summary>
    string Code(string name) { var item = Picker(name).SelectedItem as LanguageOption; return item == null ? null : item.Code; }
    /// <summary>
    /// With no arguments the format string is returned unchanged, so locale strings containing
    /// braces are safe to show when no placeholders are filled.
    /// </summary>
    string Text(string key, params object[] args) {
        string format = locales[Code("AppLanguage") ?? "tr"][key];
        return args.Length == 0 ? format : string.Format(format, args);
    }
    /// <summary>
    /// Once closed is set the status block is no longer written, because the handlers can finish
    /// after the window has gone.
    /// </summary>
    void Status(string key, params object[] args) { if (!closed) Element<TextBlock>("Status").Text = Text(key, args); }
    static string Resource(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
    }

    /// <summary>
    /// Order matters: controls are looked up, pickers filled and defaults selected before settings
    /// load, so any missing or invalid saved code falls back to a valid selection. Event handlers
    /// are attached last, so these initial selections do not trigger the clearing handlers.
    /// </summary>
    public OverlayApp(bool test) {
        testing = test;
        locales = json.Deserialize<Dictionary<string, Dictionary<string, string>>>(Resource("locales.json"));
        window = (Window)XamlReader.Parse(Resource("Main.xaml"));
        foreach (string name in new[] { "PanelSurface", "TitleBar", "Minimize", "Close", "Pin", "OpacitySlider",
            "Paste", "ImageHint", "Preview", "Recognized", "Turkish", "CopyTurkish", "Input", "Clear",
            "Translate", "English", "CopyEnglish", "Status", "AppTitle", "Subtitle", "OpacityLabel",
            "AppLanguageLabel", "ScreenTitle", "ReplyTitle", "ReplyBadge", "ImageHintText", "CaptureHint",
            "Privacy", "RecognizedExpander", "AppLanguage", "ImageSource", "ImageTarget", "TextSource",
            "TextTarget", "ImageSourceLabel", "ImageTargetLabel", "TextSourceLabel", "TextTargetLabel" })
            ui[name] = (FrameworkElement)window.FindName(name);
        // Each of the five pickers gets its own LanguageOption items; SelectedValuePath is Code,
        // so Select can choose by code string.
        foreach (string name in new[] { "AppLanguage", "ImageSource", "ImageTarget", "TextSource", "TextTarget" }) {
            ComboBox picker = Picker(name);
            picker.DisplayMemberPath = "Name"; picker.SelectedValuePath = "Code";
            for (int i = 0; i < Codes.Length; i++) picker.Items.Add(new LanguageOption { Code = Codes[i], Name = Names[i] });
        }
        Select("AppLanguage", "tr", "tr"); Select("ImageSource", "en", "en"); Select("ImageTarget", "tr", "tr");
        Select("TextSource", "tr", "tr"); Select("TextTarget", "en", "en");
        // Test runs skip saved settings, keeping the self-test independent of a user's stored
        // window state.
        if (!testing) LoadSettings();
        // UpdateLanguage sets the status to Ready, so the reset notice has to be written after it
        // or it would be overwritten.
        UpdateLanguage(); if (settingsReset) Status("SettingsReset");
        // Dragging from anywhere on the title bar moves the window, except clicks that land inside
        // a button within it.
        Element<FrameworkElement>("TitleBar").MouseLeftButtonDown += (s, e) => {
            // Walks up the visual tree from the clicked element until it reaches the title bar
            // itself; if any ancestor on the way is a ButtonBase, the click belongs to that button
            // and no drag starts.
            for (var hit = e.OriginalSource as DependencyObject;
                 hit != null && hit != ui["TitleBar"];
                 hit = VisualTreeHelper.GetParent(hit)) {
                if (hit is System.Windows.Controls.Primitives.ButtonBase) return;
            }
            // DragMove requires the left button to still be pressed, which is why the state is
            // checked first.
            if (e.ButtonState == MouseButtonState.Pressed) window.DragMove();
        };
        Element<Button>("Close").Click += delegate { window.Close(); };
        Element<Button>("Minimize").Click += delegate { window.WindowState = WindowState.Minimized; };
        // Topmost follows the checkbox; a null (indeterminate) state counts as unpinned.
        Element<CheckBox>("Pin").Click += delegate { window.Topmost = Element<CheckBox>("Pin").IsChecked == true; };
        Element<Slider>("OpacitySlider").ValueChanged += delegate { UpdateOpacity(); };
        UpdateOpacity();
        Element<Button>("Paste").Click += async delegate { await PasteImage(); };
        Element<Button>("Translate").Click += async delegate { await TranslateInput(); };
        Element<Button>("Clear").Click += delegate { Box("Input").Clear(); Box("English").Clear(); Box("Input").Focus(); Status("Cleared"); };
        // Any edit invalidates the shown translation and any request already in flight for the old
        // text.
        Box("Input").TextChanged += delegate { revision++; Box("English").Clear(); };
        Element<Button>("CopyEnglish").Click += delegate { Copy(Box("English").Text); };
        Element<Button>("CopyTurkish").Click += delegate { Copy(Box("Turkish").Text); };
        Picker("AppLanguage").SelectionChanged += delegate { UpdateLanguage(); };
        // The recognized text and its translation depend on the OCR language, so both are cleared;
        // a target change clears only the translation.
        Picker("ImageSource").SelectionChanged += delegate { Box("Recognized").Clear(); Box("Turkish").Clear(); Status("Ready"); };
        Picker("ImageTarget").SelectionChanged += delegate { Box("Turkish").Clear(); Status("Ready"); };
        // Changing either text language bumps revision, so a reply for the old pair is discarded
        // rather than shown.
        foreach (string name in new[] { "TextSource", "TextTarget" })
            Picker(name).SelectionChanged += delegate { revision++; Box("English").Clear(); Status("Ready"); };
        // Ctrl+V with an image on the clipboard pastes it, and Ctrl+Enter translates. Because
        // these call the methods directly and bypass the disabled buttons, the busy flag inside
        // them is the real guard against overlap.
        window.PreviewKeyDown += async (s, e) => {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            if (e.Key == Key.V && Clipboard.ContainsImage()) {
                e.Handled = true; await PasteImage(); return;
            }
            if (e.Key == Key.Return) { e.Handled = true; await TranslateInput(); }
        };
        // SaveSettings runs before closed is set, while the controls can still be read. Cancelling
        // lifetime then makes pending awaits throw, and the closed checks in their handlers keep
        // them silent.
        window.Closing += delegate { if (!testing) SaveSettings(); closed = true; lifetime.Cancel(); http.Dispose(); };
    }

    /// <summary>
    /// Unknown codes, including null from a settings file missing the field, select the fallback
    /// instead.
    /// </summary>
    void Select(string name, string code, string fallback) {
        Picker(name).SelectedValue = Codes.Contains(code) ? code : fallback;
    }

    /// <summary>
    /// Rewrites every visible label, tooltip and hint placeholder from the current app language;
    /// the hints are kept in each TextBox's Tag.
    /// </summary>
    void UpdateLanguage() {
        window.Title = Text("Title");
        foreach (var item in new Dictionary<string, string> {
            { "AppTitle", "Title" }, { "Subtitle", "Subtitle" }, { "OpacityLabel", "Opacity" },
            { "AppLanguageLabel", "AppLanguage" }, { "ScreenTitle", "Screen" }, { "ReplyTitle", "Reply" }, { "ReplyBadge", "ReplyBadge" },
            { "ImageHintText", "ImageHint" }, { "CaptureHint", "CaptureHint" }, { "Privacy", "Privacy" },
            { "ImageSourceLabel", "Source" }, { "TextSourceLabel", "Source" },
            { "ImageTargetLabel", "Target" }, { "TextTargetLabel", "Target" }
        }) Element<TextBlock>(item.Key).Text = Text(item.Value);
        // ToString(3) gives major.minor.build, appended to both the window title and the header
        // text after they are localized.
        string version = " · v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        window.Title += version; Element<TextBlock>("AppTitle").Text += version;
        Element<CheckBox>("Pin").Content = Text("Pin");
        Element<Button>("Paste").Content = Text("Paste"); Element<Button>("Translate").Content = Text("Translate");
        Element<Button>("CopyTurkish").Content = Text("Copy"); Element<Button>("CopyEnglish").Content = Text("Copy");
        Element<Expander>("RecognizedExpander").Header = Text("Recognized");
        Box("Recognized").Tag = Text("SourceHint"); Box("Turkish").Tag = Text("OutputHint");
        Box("English").Tag = Text("OutputHint"); Box("Input").Tag = Text("InputHint");
        foreach (string name in new[] { "Clear", "Minimize", "Close" }) ui[name].ToolTip = Text(name);
        Element<Slider>("OpacitySlider").ToolTip = Text("Opacity");
        Status("Ready");
    }
    /// <summary>
    /// Only the alpha channel follows the slider; the colour stays fixed. For example, a value of
    /// 0.65 gives 255 * 0.65 = 165.75, which truncates to alpha 165.
    /// </summary>
    void UpdateOpacity() {
        Element<Border>("PanelSurface").Background = new SolidColorBrush(Color.FromArgb(
            (byte)(255 * Element<Slider>("OpacitySlider").Value), 16, 24, 39));
    }
    /// <summary>
    /// Disables the action buttons and every language picker while work runs, so the languages used
    /// by a request cannot change underneath it.
    /// </summary>
    void SetBusy(bool value) {
        busy = value;
        foreach (string name in new[] { "Paste", "Translate", "AppLanguage", "ImageSource", "ImageTarget", "TextSource", "TextTarget" })
            ui[name].IsEnabled = !value;
    }
    /// <summary>
    /// Clipboard.SetText can fail while another process holds the clipboard; that case is reported
    /// as ClipboardBusy rather than thrown.
    /// </summary>
    void Copy(string value) {
        if (string.IsNullOrEmpty(value)) { Status("NoCopy"); return; }
        try { Clipboard.SetText(value); Status("Copied"); }
        catch { Status("ClipboardBusy"); }
    }
    /// <summary>
    /// Flow: copy the clipboard image into the preview, encode it to a temporary PNG, run ReadOcr,
    /// then TranslateText. The temp file is deleted in finally whether any step succeeds, fails or
    /// is cancelled.
    /// </summary>
    async Task PasteImage() {
        if (busy) return;
        string path = null; string recognized = null;
        try {
            // The image is checked again here because the button can be pressed with no image on
            // the clipboard, unlike the keyboard shortcut.
            if (!Clipboard.ContainsImage()) { Status("NoImage"); return; }
            var image = Clipboard.GetImage();
            Element<Image>("Preview").Source = image;
            ui["ImageHint"].Visibility = Visibility.Collapsed;
            Box("Recognized").Clear(); Box("Turkish").Clear();
            // OCR reads through a StorageFile path, so the WPF bitmap is written to disk first
            // under a unique name.
            path = Path.Combine(Path.GetTempPath(), "overlay-" + Guid.NewGuid() + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = File.Create(path)) encoder.Save(stream);
            // Busy is set only after the file is written; an error before this point never leaves
            // the controls disabled.
            SetBusy(true); Status("Reading");
            string source = Code("ImageSource"), target = Code("ImageTarget");
            recognized = await ReadOcr(path, source, lifetime.Token);
            // Each await can finish after the window closed, so the UI is left alone from then on.
            if (closed) return;
            Box("Recognized").Text = recognized;
            Box("Turkish").Text = await TranslateText(recognized, source, target, lifetime.Token);
            if (closed) return;
            Status(source == target ? "SameLanguage" : "Done");
            // ReadOcr leaves ocrFallback set when another recognizer language was used, and that
            // note is appended to the finished status.
            if (ocrFallback != null) Element<TextBlock>("Status").Text += " " + ocrFallback;
        } catch (OperationCanceledException) {
            if (!closed) Status("Failed", "İşlem zaman aşımına uğradı / Request timed out.");
        } catch (Exception error) { if (!closed) Status("Failed", error.Message); }
        finally {
            // Deletion failures are ignored so cleanup never replaces the real error.
            if (path != null) { try { File.Delete(path); } catch { } }
            if (!closed) SetBusy(false);
        }
    }
    /// <summary>
    /// Reports Busy instead of ignoring the call, since this path is reachable from Ctrl+Enter
    /// while image work runs.
    /// </summary>
    async Task TranslateInput() {
        if (busy) { Status("Busy"); return; }
        if (string.IsNullOrWhiteSpace(Box("Input").Text)) { Status("EmptyInput"); return; }
        string input = Box("Input").Text, source = Code("TextSource"), target = Code("TextTarget");
        // The revision at send time is captured; any edit or language change while awaiting makes
        // request differ from revision.
        int request = revision; Box("English").Clear(); SetBusy(true); Status("Translating");
        try {
            string result = await TranslateText(input, source, target, lifetime.Token);
            if (closed) return;
            // For example, if the user types one character during the request, revision goes from
            // 4 to 5 and the reply for the older text is dropped with a Changed status.
            if (request != revision) { Status("Changed"); return; }
            Box("English").Text = result; Status(source == target ? "SameLanguage" : "Done");
        } catch (OperationCanceledException) { if (!closed) Status("Failed", "İşlem zaman aşımına uğradı / Request timed out."); }
        catch (Exception error) { if (!closed) Status("Failed", error.Message); }
        finally { if (!closed) SetBusy(false); }
    }
    /// <summary>
    /// Groups whitespace-delimited words, each keeping its trailing whitespace, into chunks of at
    /// most 480 UTF-8 bytes. Leading whitespace is dropped, and empty or blank input yields an
    /// empty list.
    /// </summary>
    public static List<string> Chunks(string input) {
        var chunks = new List<string>(); string chunk = "";
        foreach (Match match in Regex.Matches(input, @"\S+\s*")) {
            // A single word over the limit could never fit any chunk, so the caller gets a
            // LongWord error instead.
            if (Encoding.UTF8.GetByteCount(match.Value) > 480) throw new ArgumentException("LongWord");
            // The chunk is flushed before the word that would overflow it. With 200 copies of
            // "Türkçe" (8 bytes, 9 with the space), 53 words fill 477 bytes, and the 54th would
            // reach 486, so it starts the next chunk. An empty chunk is never flushed, because a
            // word that passed the check above always fits on its own.
            if (Encoding.UTF8.GetByteCount(chunk + match.Value) > 480) { chunks.Add(chunk); chunk = ""; }
            chunk += match.Value;
        }
        // Adds the final partial chunk; nothing is added when the input had no words.
        if (chunk.Length > 0) chunks.Add(chunk);
        return chunks;
    }
    /// <summary>
    /// Translates chunk by chunk in order and joins the pieces with spaces. Any service or parse
    /// error aborts the whole call, so no partial result is returned.
    /// </summary>
    public async Task<string> TranslateText(string input, string source, string target, CancellationToken token) {
        // Identical languages skip the network entirely and return the input unchanged, which the
        // self-test relies on.
        if (source == target) return input;
        var results = new List<string>();
        List<string> chunks;
        // The ArgumentException from Chunks is turned into a localized message so callers can show
        // error.Message directly.
        try { chunks = Chunks(input); }
        catch (ArgumentException) { throw new Exception(Text("LongWord")); }
        foreach (string chunk in chunks) {
            // The 480-byte limit applies to the raw chunk; escaping happens here, so the URL
            // itself can be longer.
            string url = "https://api.mymemory.translated.net/get?q=" + Uri.EscapeDataString(chunk) +
                "&langpair=" + Uri.EscapeDataString(source + "|" + target);
            using (var response = await http.GetAsync(url, token)) {
                response.EnsureSuccessStatusCode();
                var envelope = json.Deserialize<TranslationResponse>(await response.Content.ReadAsStringAsync());
                // The service can answer HTTP 200 while still reporting a failure in the JSON
                // body, so its own status and quota flag are checked as well.
                if (envelope.responseStatus != 200 || envelope.quotaFinished)
                    throw new Exception(Text("ServiceError", envelope.responseDetails));
                if (envelope.responseData == null || string.IsNullOrEmpty(envelope.responseData.translatedText))
                    throw new Exception(Text("EmptyResponse"));
                // Translated text may contain HTML entities, which are decoded before joining.
                results.Add(WebUtility.HtmlDecode(envelope.responseData.translatedText));
            }
        }
        // Because each chunk already keeps its trailing whitespace, the added separator can
        // produce double spaces at chunk boundaries.
        return string.Join(" ", results);
    }

    /// <summary>
    /// Opens the PNG through the Windows Runtime storage API, decodes it to a SoftwareBitmap and
    /// runs one recognition pass. Every WinRT operation is wrapped in AsTask(token), so the pass
    /// can be cancelled.
    /// </summary>
    async Task<string> OcrFile(string path, OcrEngine engine, CancellationToken token) {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path).AsTask(token);
        using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read).AsTask(token)) {
            Windows.Graphics.Imaging.BitmapDecoder decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask(token);
            using (SoftwareBitmap image = await decoder.GetSoftwareBitmapAsync().AsTask(token)) {
                // Images wider or taller than the engine's maximum dimension are rejected before
                // recognition with a localized error.
                if (image.PixelWidth > OcrEngine.MaxImageDimension || image.PixelHeight > OcrEngine.MaxImageDimension)
                    throw new Exception(Text("ImageLarge"));
                OcrResult result = await engine.RecognizeAsync(image).AsTask(token);
                // Recognized lines are joined with newlines; an image with no lines gives an empty
                // string.
                return string.Join("\n", result.Lines.Select(line => line.Text));
            }
        }
    }
    /// <summary>
    /// Rough quality score for OCR text: 10 per standalone word of two or more letters, minus 40
    /// per letter-digit-letter run. For example, "he1lo world" scores 10 for "world" minus 40 for
    /// "e1l", giving -30, because "he" and "lo" touch the digit and have no word boundary.
    /// </summary>
    static int OcrScore(string text) {
        return Regex.Matches(text, @"\b\p{L}{2,}\b").Count * 10 -
            Regex.Matches(text, @"\p{L}\d\p{L}").Count * 40;
    }
    /// <summary>
    /// Picks a recognizer whose tag's primary subtag matches the requested code and runs it. It
    /// resets and then sets ocrFallback and LastOcrLanguage, which PasteImage and the self-test
    /// read afterwards.
    /// </summary>
    public async Task<string> ReadOcr(string path, string language, CancellationToken token) {
        ocrFallback = null; LastOcrLanguage = null;
        var languages = OcrEngine.AvailableRecognizerLanguages;
        // Tags are compared on their part before the first hyphen, so a tag such as en-US matches
        // the code "en".
        Language selected = languages.FirstOrDefault(l => l.LanguageTag.Split('-')[0] == language);
        // If no recognizer exists for the requested language, English is tried first, then any
        // installed recognizer for a language in Codes, and the substitution is recorded in
        // ocrFallback.
        if (selected == null) {
            selected = languages.FirstOrDefault(l => l.LanguageTag.Split('-')[0] == "en") ??
                languages.FirstOrDefault(l => Codes.Contains(l.LanguageTag.Split('-')[0]));
            if (selected != null)
                ocrFallback = Text("OcrFallback", Names[Array.IndexOf(Codes, language)], selected.DisplayName);
        }
        if (selected == null) throw new Exception(Text("OcrMissing", Names[Array.IndexOf(Codes, language)]));
        OcrEngine engine = OcrEngine.TryCreateFromLanguage(selected);
        if (engine == null) throw new Exception(Text("OcrMissing", selected.DisplayName));
        LastOcrLanguage = selected.LanguageTag;
        string best = await OcrFile(path, engine, token);
        // Only when a fallback recognizer was used, every other installed recognizer for a listed
        // language is also run, and the text with the highest OcrScore wins. A tie keeps the
        // earlier result.
        if (ocrFallback != null) {
            foreach (Language candidate in languages.Where(
                    l => Codes.Contains(l.LanguageTag.Split('-')[0]) && l.LanguageTag != LastOcrLanguage)) {
                var fallbackEngine = OcrEngine.TryCreateFromLanguage(candidate);
                if (fallbackEngine == null) continue;
                string text = await OcrFile(path, fallbackEngine, token);
                // A winning candidate also replaces engine, so the blank-text retries below use
                // the recognizer that scored best.
                if (OcrScore(text) > OcrScore(best)) {
                    best = text; engine = fallbackEngine; LastOcrLanguage = candidate.LanguageTag;
                    ocrFallback = Text("OcrFallback", Names[Array.IndexOf(Codes, language)], candidate.DisplayName);
                }
            }
        }
        // When every pass produced blank text, the image is re-prepared by OcrImage.Prepare at
        // each threshold value into one temporary file and read again; the file is deleted
        // afterwards.
        if (string.IsNullOrWhiteSpace(best)) {
            string file = Path.Combine(Path.GetTempPath(), "overlay-ocr-" + Guid.NewGuid() + ".png");
            int bestWords = 0;
            try {
                foreach (int threshold in new[] { -1, 160, 190, 215 }) {
                    await Task.Run(() => OcrImage.Prepare(path, file, threshold), token);
                    string fallback = await OcrFile(file, engine, token);
                    int words = Regex.Matches(fallback, @"\b\p{L}{2,}\b").Count;
                    // A pass replaces best only with a strictly higher count of letter words.
                    // Since bestWords starts at 0, passes without any such word never replace the
                    // blank result.
                    if (words > bestWords) { best = fallback; bestWords = words; }
                }
            } finally { try { File.Delete(file); } catch { } }
        }
        // The fallback note is appended to the NoText error so the user can see which recognizer
        // was used.
        if (string.IsNullOrWhiteSpace(best)) throw new Exception(Text("NoText") + (ocrFallback == null ? "" : " " + ocrFallback));
        return best;
    }

    /// <summary>
    /// NaN and infinities map to min rather than propagating into window geometry; otherwise the
    /// value is bounded, so a width of 1200 becomes 900.
    /// </summary>
    static double Clamp(double value, double min, double max) {
        if (double.IsNaN(value) || double.IsInfinity(value)) return min;
        return Math.Max(min, Math.Min(max, value));
    }
    /// <summary>
    /// Reads window.json from local application data, or from the executable's folder when that
    /// file does not exist. Any read or parse failure sets settingsReset and leaves the constructor
    /// defaults in place.
    /// </summary>
    void LoadSettings() {
        string exeSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "window.json");
        string path = File.Exists(settingsPath) ? settingsPath : exeSettings;
        if (!File.Exists(path)) return;
        try {
            var settings = json.Deserialize<WindowSettings>(File.ReadAllText(path));
            window.Width = Clamp(settings.Width, 400, 900); window.Height = Clamp(settings.Height, 650, 1100);
            // Left is limited so the whole window width fits inside the virtual screen when
            // possible; Math.Max keeps the upper bound from falling below the left edge on narrow
            // screens.
            window.Left = Clamp(settings.Left, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenLeft + Math.Max(0, SystemParameters.VirtualScreenWidth - window.Width));
            // Top may go down to 80 pixels above the bottom of the virtual screen, so at least
            // that band of the window stays reachable for dragging.
            window.Top = Clamp(settings.Top, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenTop + Math.Max(0, SystemParameters.VirtualScreenHeight - 80));
            Element<CheckBox>("Pin").IsChecked = settings.Pin; window.Topmost = settings.Pin;
            // A zero opacity, which is what a file without this field deserializes to, becomes
            // 0.65, and the result is held between 0.1 and 0.95.
            Element<Slider>("OpacitySlider").Value = Clamp(settings.BackgroundOpacity == 0 ? .65 : settings.BackgroundOpacity, .1, .95);
            Select("AppLanguage", settings.AppLanguage, "tr"); Select("ImageSource", settings.ImageSource, "en"); Select("ImageTarget", settings.ImageTarget, "tr");
            Select("TextSource", settings.TextSource, "tr"); Select("TextTarget", settings.TextTarget, "en");
        } catch { settingsReset = true; }
    }
    /// <summary>
    /// Saves geometry, pin state, opacity and all five language codes. Every failure is swallowed,
    /// so closing never throws.
    /// </summary>
    void SaveSettings() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            var settings = new WindowSettings { Left = window.Left, Top = window.Top, Width = window.Width, Height = window.Height,
                Pin = window.Topmost, BackgroundOpacity = Element<Slider>("OpacitySlider").Value,
                AppLanguage = Code("AppLanguage"), ImageSource = Code("ImageSource"), ImageTarget = Code("ImageTarget"),
                TextSource = Code("TextSource"), TextTarget = Code("TextTarget") };
            // Writing to a .tmp file and then replacing or moving it keeps a crash during the
            // write from leaving a truncated settings file.
            string temp = settingsPath + ".tmp";
            File.WriteAllText(temp, json.Serialize(settings), Encoding.UTF8);
            if (File.Exists(settingsPath)) File.Replace(temp, settingsPath, null); else File.Move(temp, settingsPath);
        } catch { }
    }
    /// <summary>
    /// ShowDialog blocks until the window closes; this is the normal path used by Main.
    /// </summary>
    public void Run() { window.ShowDialog(); }

    /// <summary>
    /// Runs scripted checks in order and appends a line per passed check. Any failure throws, stops
    /// the run, writes the error with the checks passed so far, and sets the exit code to 1. The
    /// window is closed in all cases, which ends the application loop.
    /// </summary>
    public async Task SelfTest(string report) {
        var results = new List<string>(); window.Show();
        try {
            // For each locale, the visible text must match locales.json, and each language picker
            // must accept that code independently.
            foreach (string language in Codes) {
                Select("AppLanguage", language, "tr"); window.UpdateLayout();
                if (Element<TextBlock>("ScreenTitle").Text != locales[language]["Screen"] ||
                    Box("Input").Tag.ToString() != locales[language]["InputHint"]) throw new Exception("UI locale: " + language);
                foreach (string name in new[] { "ImageSource", "ImageTarget", "TextSource", "TextTarget" }) {
                    Select(name, language, "tr");
                    if (Code(name) != language) throw new Exception("Selector: " + name);
                }
            }
            results.Add("six UI locales and independent selectors");
            // Setting the target language after a translation is shown must clear it through the
            // SelectionChanged handler.
            Select("AppLanguage", "en", "en"); Box("Input").Text = "Hello";
            Box("English").Text = "stale"; Select("TextTarget", "de", "en");
            if (Box("English").Text != "") throw new Exception("Stale translation");
            results.Add("stale translation cleared");
            foreach (string language in Codes) {
                string unchanged = await TranslateText("same language", language, language, CancellationToken.None);
                if (unchanged != "same language") throw new Exception("Same language");
            }
            results.Add("same-language translations skip network");
            // 200 eight-byte words must split into at least two chunks, none over 480 bytes.
            var chunks = Chunks(string.Join(" ", Enumerable.Repeat("Türkçe", 200)));
            if (chunks.Count < 2 || chunks.Any(p => Encoding.UTF8.GetByteCount(p) > 480)) throw new Exception("Chunk limit");
            results.Add("UTF-8 service chunk limit");
            Element<Expander>("RecognizedExpander").IsExpanded = true;
            Box("Recognized").Text = "Describe your ideal element";
            window.UpdateLayout();
            if (Box("Recognized").ActualHeight < 64 || !window.AllowsTransparency) throw new Exception("Layout");
            results.Add("recognized text expansion and transparent window");
            // The OCR images are read from a tests folder beside the application's base directory,
            // resolved through "..".
            string ocrPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "tests", "game-text.png");
            string ocr = await ReadOcr(Path.GetFullPath(ocrPath), "en", CancellationToken.None);
            if (!ocr.ToLowerInvariant().Contains("pause the game by pressing esc"))
                throw new Exception("OCR regression: " + ocr);
            results.Add("game screenshot OCR: " + ocr);
            string translated = await TranslateText("Hello world", "en", "tr", CancellationToken.None);
            if (string.IsNullOrWhiteSpace(translated) || translated == "Hello world") throw new Exception("Live translation");
            results.Add("live HTTPS MyMemory translation: " + translated);
            string germanPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "tests", "german-text.png"));
            string german = await ReadOcr(germanPath, "de", CancellationToken.None);
            if (!german.ToLowerInvariant().Contains("spiel") || !german.ToLowerInvariant().Contains("pausieren"))
                throw new Exception("German OCR regression: " + german);
            results.Add("German OCR (engine " + LastOcrLanguage + "): " + german);
            // These checks call the real translation endpoint and fail if the reply is blank or
            // unchanged.
            foreach (string target in Codes.Where(c => c != "de")) {
                string translatedGerman = await TranslateText("Das Spiel ist beendet.", "de", target, CancellationToken.None);
                if (string.IsNullOrWhiteSpace(translatedGerman) || translatedGerman == "Das Spiel ist beendet.")
                    throw new Exception("German translation: " + target);
                results.Add("German to " + target + ": " + translatedGerman);
            }
            string spanish = null;
            var expected = new Dictionary<string, string> {
                { "tr", "Oyunu duraklatmak" }, { "en", "Pause the game" }, { "de", "Spiel" },
                { "es", "Introduce tu" }, { "it", "Inserisci" }, { "pt", "Introduz" }
            };
            // Each language's sample image must contain its expected phrase; the Spanish text is
            // kept as input for the translation checks that follow.
            foreach (string language in Codes) {
                string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "..", "tests", "ocr-" + language + ".png"));
                string text = await ReadOcr(path, language, CancellationToken.None);
                if (!text.Contains(expected[language])) throw new Exception("OCR source " + language + ": " + text);
                results.Add("OCR source " + language + " using " + LastOcrLanguage + ": " + text);
                if (language == "es") spanish = text;
            }
            foreach (string target in Codes.Where(c => c != "es")) {
                string text = await TranslateText(spanish, "es", target, CancellationToken.None);
                if (string.IsNullOrWhiteSpace(text) || text == spanish) throw new Exception("Spanish translation: " + target);
                results.Add("Spanish to " + target + ": " + text);
            }
            // The report is JSON with success, checks and, on failure, the full exception text.
            File.WriteAllText(report, json.Serialize(new { success = true, checks = results }), Encoding.UTF8);
        } catch (Exception error) {
            File.WriteAllText(report, json.Serialize(new { success = false, error = error.ToString(), checks = results }), Encoding.UTF8);
            Environment.ExitCode = 1;
        } finally { window.Close(); }
    }

    /// <summary>
    /// WPF and the clipboard require a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) {
        try {
            // Sets TLS 1.2 for outgoing requests before any HTTP call is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var application = new Application();
            // Only an exact first argument of --self-test enables test mode; the optional second
            // argument is the report path.
            bool testing = args.Length > 0 && args[0] == "--self-test";
            var overlay = new OverlayApp(testing);
            if (testing) {
                // The self-test starts once the window has loaded, so layout and controls exist
                // before its checks run.
                overlay.window.Loaded += async delegate {
                    await overlay.SelfTest(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.json"));
                };
                application.Run(overlay.window);
            } else overlay.Run();
        } catch (Exception error) {
            // In test mode, a startup failure is written as plain exception text to the report
            // path and the exit code is set to 1; otherwise it is shown in a message box.
            if (args.Length > 0 && args[0] == "--self-test") { File.WriteAllText(args.Length > 1 ? args[1] : "self-test.json", error.ToString()); Environment.ExitCode = 1; return; }
            MessageBox.Show(error.Message, "Overlay Translator", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
