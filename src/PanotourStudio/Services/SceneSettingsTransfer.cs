using System.Text.Json;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

public static class SceneSettingsTransfer
{
    /// <summary>Copies the ticked groups of settings from <paramref name="source"/> to each target.</summary>
    public static void Apply(TourScene source, IEnumerable<TourScene> targets, bool view, bool audio, bool effects, bool mask)
    {
        foreach (var target in targets.Where(target => target != source))
        {
            // Each target gets its own copies, so a later edit of one scene leaves the others alone.
            if (view) { target.InitialView = Copy(source.InitialView); target.ViewLimit = Copy(source.ViewLimit); }
            if (audio) { target.BackgroundMusic = Copy(source.BackgroundMusic); target.VoiceOver = Copy(source.VoiceOver); }
            if (effects) target.Effects = Copy(source.Effects);
            if (mask) { target.SkyMask = Copy(source.SkyMask); target.GroundMask = Copy(source.GroundMask); }
        }
    }

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
}
