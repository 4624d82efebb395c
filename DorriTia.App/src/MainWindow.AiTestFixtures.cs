/*
 * Helpers for UI tests of the main window. Tree walks yield each node before its descendants,
 * depth first, over either the XAML visual tree or a Windows Forms control tree. Buttons are
 * pressed through their automation invoke pattern, and a contrast ratio is computed from
 * linearized sRGB channels. Fake HTTP handlers stand in for a chat-completions service: they
 * record requests and answer with canned JSON holding a category, tags, description and folder
 * path. Small records and a row wrapper shape choices and recording activity for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Capture;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Recurses through VisualTreeHelper, so each level adds a nested iterator. The child count is
    /// re-read on every loop pass, so the tree should not change while it is enumerated.
    /// </summary>
    internal static IEnumerable<DependencyObject> Subtree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (var child in Subtree(VisualTreeHelper.GetChild(node, i))) yield return child;
        }
    }

    /// <summary>
    /// Same preorder walk over the Controls collections. A control with no children yields only
    /// itself.
    /// </summary>
    internal static IEnumerable<System.Windows.Forms.Control> WindowsFormsSubtree(System.Windows.Forms.Control node)
    {
        yield return node;
        foreach (System.Windows.Forms.Control child in node.Controls)
        {
            foreach (var descendant in WindowsFormsSubtree(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Raises the button's Click through its automation peer, as a user press would, without any
    /// pointer input.
    /// </summary>
    internal static void InvokeButton(Button button)
        => ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// Max and min make the argument order irrelevant, and the 0.05 offsets keep black from
    /// dividing by zero. Two equal colors give exactly 1.
    /// </summary>
    internal static double ContrastRatio(Windows.UI.Color a, Windows.UI.Color b)
        => (Math.Max(Luminance(a), Luminance(b)) + 0.05) / (Math.Min(Luminance(a), Luminance(b)) + 0.05);

    /// <summary>
    /// Converts an 8-bit sRGB channel to linear light. For example, 10/255 ≈ 0.0392 is at or below
    /// 0.04045, so it is divided by 12.92 to give ≈ 0.00304. 255 takes the power branch and gives
    /// 1.0.
    /// </summary>
    internal static double Linear(byte value)
    {
        double channel = value / 255.0;
        return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }

    internal static IEnumerable<DependencyObject> PlatformSubtree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in PlatformSubtree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    internal static void InvokePlatformButton(Button b)
        => ((IInvokeProvider)new ButtonAutomationPeer(b).GetPattern(PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// The checks run in a fixed order: Fail wins over Status, and Status wins over the GET model
    /// listing. Only POST completions reach body capture.
    /// </summary>
    private sealed class AiFixtureHandler : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string[] Path { get; set; } = ["Customer", "Invoices"];
        public string LastBody { get; private set; } = "";
        public int RequestCount { get; private set; }
        /// <summary>
        /// Every completion request body, in order (model listings have no body).
        /// </summary>
        public List<string> Bodies { get; } = [];
        /// <summary>
        /// Answers with a folder path that climbs out of the root ("..").
        /// </summary>
        public bool Invalid { get; set; }
        /// <summary>
        /// Rejects every request as unauthorized, with an API error message naming the key.
        /// </summary>
        public bool Fail { get; set; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counted before any branch, so rejected and listing requests are included too.
            RequestCount++;
            if (Fail)
                return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    Content = new StringContent("{\"error\":{\"message\":\"No API key provided. Set OPENAI_API_KEY or pass a key.\"}}", Encoding.UTF8, "application/json"),
                };
            // A non-OK status returns with no content at all.
            if (Status != HttpStatusCode.OK) return new HttpResponseMessage(Status);
            // A GET is treated as a model listing and answered with two fixed model ids. It
            // records no body.
            if (request.Method == HttpMethod.Get)
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("{\"data\":[{\"id\":\"gpt-6-astra\"},{\"id\":\"gpt-4.1-mini\"}]}", Encoding.UTF8, "application/json"),
                };
            LastBody = await request.Content.ReadAsStringAsync(cancellationToken);
            Bodies.Add(LastBody);
            var json = JsonSerializer.Serialize(new
            {
                category = "Administration",
                tags = new[] { "invoice-tag" },
                description = "Customer invoice",
                path = Invalid ? ["Customer", ".."] : Path,
            });
            // The analysis JSON is embedded as a string in choices[0].message.content, so the
            // caller must parse it a second time.
            var completion = JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = "stop", message = new { content = json } } } });
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(completion, Encoding.UTF8, "application/json"),
            };
        }
    }

    /// <summary>
    /// Keeps only the last request's URL, bearer token and body. It echoes the request's model name
    /// back as the category, so a test can confirm which model a profile sent.
    /// </summary>
    private sealed class AiProfileFixtureHandler : HttpMessageHandler
    {
        internal string Endpoint = "", Body = "", Token = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Endpoint = request.RequestUri!.AbsoluteUri;
            // Becomes empty when there is no Authorization header or it has no parameter.
            Token = request.Headers.Authorization?.Parameter ?? "";
            Body = await request.Content.ReadAsStringAsync(cancellationToken);
            // The body must be JSON with a "model" property; otherwise Parse or GetProperty
            // throws.
            using var document = JsonDocument.Parse(Body);
            var model = document.RootElement.GetProperty("model").GetString();
            var json = JsonSerializer.Serialize(new
            {
                category = model,
                tags = new[] { "profile-test" },
                description = "Fixture analysis",
                path = new[] { "Invoices" },
            });
            var completion = JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = "stop", message = new { content = json } } } });
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(completion, Encoding.UTF8, "application/json"),
            };
        }
    }

    /// <summary>
    /// Each choice pairs a stored id with its display label.
    /// </summary>
    private sealed record AccountChoice(string Id, string Label);
    private sealed record AiProfileChoice(string Id, string Label);
    private sealed record ModelChoice(string Id, string Label);

    /// <summary>
    /// SawImage is overwritten on every request, so it reflects only the last one. It is true only
    /// when the body carries a PNG data URL and the bearer token is "local-test-token".
    /// </summary>
    private sealed class MockAiHandler : HttpMessageHandler
    {
        public bool SawImage { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = await request.Content.ReadAsStringAsync(cancellationToken);
            SawImage = body.Contains("data:image/png;base64,", StringComparison.Ordinal)
                && request.Headers.Authorization?.Parameter == "local-test-token";
            const string json = "{\"category\":\"Test\",\"tags\":[\"local\",\"capture\"],\"description\":\"A local test image.\"}";
            // Unlike the other handlers, this reply has no finish_reason and uses StringContent's
            // default media type.
            var completion = JsonSerializer.Serialize(new
            {
                choices = new[]
                {
                    new { message = new { content = json } },
                },
            });
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(completion),
            };
        }
    }

    /// <summary>
    /// Wraps an activity entry with display strings for a list row.
    /// </summary>
    private sealed class ActivityRow
    {
        public ActivityRow(RecordingActivityEntry entry) => Entry = entry;
        public RecordingActivityEntry Entry { get; }
        /// <summary>
        /// The hh field is the hours component, so 3725 s shows as 01:02:05, and spans of a day or
        /// more show only their leftover hours.
        /// </summary>
        public string Time =>
            TimeSpan.FromSeconds(Entry.StartSeconds).ToString(@"hh\:mm\:ss") +
            " – " + TimeSpan.FromSeconds(Entry.EndSeconds).ToString(@"hh\:mm\:ss");
        /// <summary>
        /// Falls back to the app name when the window title is empty.
        /// </summary>
        public string Caption => Entry.WindowTitle.Length > 0
            ? Entry.WindowTitle : Entry.AppName;
        /// <summary>
        /// The URL is appended after a dot separator only when it is non-empty.
        /// </summary>
        public string Detail => Entry.AppName + (Entry.Url.Length > 0
            ? " · " + Entry.Url : "");
    }

    private sealed record RecordingProfileChoice(string Id, string Label);
}
