using System.Text.Json;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>
/// Checks what the preview page's editors send back before it is stored; a value out of range or
/// malformed throws ArgumentException.
/// </summary>
public static class PresentationValidation
{
    public static void Validate(PictureAdjustment picture) => throw new NotImplementedException();

    public static void Validate(LanguageEntry language) => throw new NotImplementedException();

    public static void Validate(InteractionRule rule) => throw new NotImplementedException();

    public static void Validate(TourPoint point) => throw new NotImplementedException();

    public static void Validate(ElementPresentation presentation) => throw new NotImplementedException();

    public static void Validate(ElementMovement movement) => throw new NotImplementedException();

    public static void Validate(RichTextDocument document) => throw new NotImplementedException();

    public static void ApplyProjectSettings(TourProject project, JsonElement settings) => throw new NotImplementedException();

    public static void ApplyDisplay(PageElement page, JsonElement display) => throw new NotImplementedException();

    public static SceneElement ApplyText(SceneElement element) => throw new NotImplementedException();

    /// <summary>Width over height of the element's displayed content.</summary>
    public static double DisplayAspect(SceneElement element) => throw new NotImplementedException();

    /// <summary>Drops references to elements and scenes that no longer exist; returns how many.</summary>
    public static int RemoveMissingReferences(TourProject project) => throw new NotImplementedException();
}
