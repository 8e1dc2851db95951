namespace PanotourStudio.Packaging;

/// <summary>Texts and name parts of the project package dialogs.</summary>
internal static class PtsConstants
{
    public const string PackageExtension = ".ptspkg";
    public const string ImportFilter = "项目包|*" + PackageExtension;
    /// <summary>The project file's name inside a package.</summary>
    public const string PackageProjectFile = "project.json";
    public const string PackageFolderTitle = "选择打包输出文件夹";
    public const string DefaultPackageName = "未命名项目";
    public const string PackageNameSeparator = "_";
    public const string PackageTimestampFormat = "yyyyMMdd_HHmmss";
    public const string PackagingButtonText = "正在打包…";
    public const string PackageButtonText = "打包项目";
    public const string PackageDoneMessage = "项目已打包：";
    public const string PackageDoneTitle = "打包完成";
    public const string PackageFailedTitle = "打包失败";
    public const string PackageCollectingText = "正在收集项目文件…";
    public const string PackageWritingText = "正在写入项目包…";
    public const string PackageMissingMessage = "找不到项目包：";
    public const string PackageDamagedMessage = "项目包已损坏，无法解包：";
    public const string PackageWithoutProjectMessage = "项目包中没有项目文件：";
}
