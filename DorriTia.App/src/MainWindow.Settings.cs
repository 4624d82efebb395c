using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// Local profiles and the AI model list of the settings pages.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The profiles live in the data root (DORRITIA_DATA_DIR for the self-tests); the start-up
    /// loads the index and opens the active profile's own folder.
    /// </summary>
    private readonly AccountStore accountStore = new(SettingsStore.DefaultRoot);
    private AccountIndex accountIndex = null!;

    /// <summary>
    /// The origin (scheme, host and port) of an endpoint, or null when it is not an absolute URL.
    /// A stored API key belongs to the origin it was saved for.
    /// </summary>
    private static string? ApiOrigin(string endpoint) =>
        Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : null;

    /// <summary>
    /// The choices of the AI model picker: Automatic first, then the models the endpoint lists,
    /// then the saved model when the list does not offer it, so the saved choice is never lost.
    /// </summary>
    private static class AiModelCatalog
    {
        internal sealed record Prepared(List<ModelChoice> Choices, string Selected, string Status);
        internal sealed record Loading(IReadOnlyList<string> Models, string Status);

        /// <summary>
        /// An empty model means Automatic. The status names the model Automatic resolves to; it is
        /// empty while no list is loaded.
        /// </summary>
        internal static Prepared Prepare(IEnumerable<string> values, string current, string autoLabel, string customLabel, string modifiedLabel)
        {
            var models = values.Where(id => id != "auto").Distinct().ToList();
            var chosen = string.IsNullOrWhiteSpace(current) ? "auto" : current.Trim();
            var choices = new List<ModelChoice> { new("auto", autoLabel) };
            choices.AddRange(models.Select(id => new ModelChoice(id, id)));
            // A saved model the endpoint does not list is marked as changed; with no list loaded
            // it is a custom model.
            if (chosen != "auto" && !models.Contains(chosen)) choices.Add(new(chosen, chosen + " (" + (models.Count > 0 ? modifiedLabel : customLabel) + ")"));
            var status = models.Count == 0 ? "" : models.Count + " · " + autoLabel + ": " + (models.Any(AiModels.IsVisionCandidate) ? AiModels.Best(models) : models[0]);
            return new(choices, chosen, status);
        }

        /// <summary>
        /// The state shown while a list is being fetched: no models yet.
        /// </summary>
        internal static Loading Load(Localizer l) => new([], l["AiLoadingModels"]);
    }
}
