namespace PanotourStudio.Services;

public static class HotspotLibrary
{
    /// <summary>
    /// Checks a binary glTF header: the "glTF" magic, container version 2 and a declared length
    /// equal to the file's own.
    /// </summary>
    public static void ValidateGlb(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[12];
        if (stream.ReadAtLeast(header, 12, false) < 12 || BitConverter.ToUInt32(header, 0) != 0x46546C67)
            throw new InvalidDataException("不是有效的 GLB 文件：" + path);
        if (BitConverter.ToUInt32(header, 4) != 2)
            throw new InvalidDataException("仅支持 glTF 2.0 的 GLB 文件：" + path);
        if (BitConverter.ToUInt32(header, 8) != stream.Length)
            throw new InvalidDataException("GLB 文件长度与文件头不符：" + path);
    }
}
