using PanotourStudio.Models;

namespace PanotourStudio.Services;

public static class SceneSettingsTransfer
{
    /// <summary>Copies the ticked groups of settings from <paramref name="source"/> to each target.</summary>
    public static void Apply(TourScene source, IEnumerable<TourScene> targets, bool view, bool audio, bool effects, bool mask) => throw new NotImplementedException();
}
