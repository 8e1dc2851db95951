// Stand-in for the video renderer, which is not part of this repository. The program hands it the
// frame plan of a video export (compiled into the program, see PanotourStudio.csproj); instead of
// rendering frames it writes the plan as JSON beside the requested file, as "<file>.plan.json".
using System.Text.Json;

namespace PanotourStudio.Services;

public static class VideoRenderer
{
    /// <summary>Takes the plan and returns the file it wrote.</summary>
    public static async Task<string> RenderAsync(VideoFramePlan plan)
    {
        var path = plan.OutputPath + ".plan.json";
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }
}
