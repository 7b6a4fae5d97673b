/*
 * Checks that the assembly defining OcrImage embeds a parseable Main.xaml and a locales.json whose
 * languages share the "tr" key set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

public class ResourceTests {
    static string Resource(string name) {
        using (Stream stream = typeof(OcrImage).Assembly.GetManifestResourceStream(name))
        using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
    }

    [Fact]
    public void WindowAndEveryUiLanguageAreEmbedded() {
        XDocument.Parse(Resource("Main.xaml"));
        var locales = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(Resource("locales.json"));
        Assert.Equal(new[] { "tr", "en", "de", "es", "it", "pt" }, locales.Keys);
        // Sorting both key lists means only the sets must match, not their order.
        foreach (var locale in locales.Values) Assert.Equal(locales["tr"].Keys.OrderBy(k => k), locale.Keys.OrderBy(k => k));
    }
}
