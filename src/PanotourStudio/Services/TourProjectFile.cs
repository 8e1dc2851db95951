using System.Text.Json;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Scene edits that are written to the project file as they are made.</summary>
public static class TourProjectFile
{
    public static JsonSerializerOptions Options => throw new NotImplementedException();

    public static bool HasLocalAsset(string path) => throw new NotImplementedException();

    public static Task ReplacePanoramaAsync(string projectFilePath, TourScene scene, string panoramaPath, bool clearElements) => throw new NotImplementedException();

    public static Task UpdateSceneSettingsAsync(string projectFilePath, TourScene scene) => throw new NotImplementedException();

    public static Task RemoveMediaAsync(string projectFilePath, TourScene scene, SceneMedia media) => throw new NotImplementedException();

    public static Task UpdateVisualAssetDimensionsAsync(string projectFilePath, SceneMask mask) => throw new NotImplementedException();

    public static Task UpdateSandEditingAsync(string projectFilePath, TourScene scene) => throw new NotImplementedException();
}
