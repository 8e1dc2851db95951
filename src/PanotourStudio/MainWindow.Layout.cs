using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Localization;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    // Controls the code reads that MainWindow.Controls.cs does not declare.
    internal Grid LayoutRoot = new();
    internal TextBlock PreviewStatusText = new();
    internal TextBox PageXBox = new() { Text = "0" };
    internal TextBox PageYBox = new() { Text = "20" };
    internal TextBox PageWidthBox = new() { Text = "90" };
    internal TextBox PageHeightBox = new() { Text = "45" };

    public MainWindow()
    {
        Title = "Panotour Studio";
        Width = 1440;
        Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _previewDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _previewDebounceTimer.Tick += async (_, _) => { _previewDebounceTimer.Stop(); await RefreshPreviewAsync(); };
        _webSource = new ComboBox { ItemsSource = new[] { "网络地址", "本地网页" } };
        _webMode = new ComboBox { ItemsSource = new[] { "内嵌", "新窗口", "当前窗口", "对话框" } };
        _webDesktopUnit = new ComboBox { ItemsSource = new[] { "%", "px" } };
        _webMobileUnit = new ComboBox { ItemsSource = new[] { "%", "px" } };
        _webDesktopWidth = new TextBox();
        _webDesktopHeight = new TextBox();
        _webMobileWidth = new TextBox();
        _webMobileHeight = new TextBox();
        _webPopup = new CheckBox { Content = "弹出窗口" };
        _webPause = new CheckBox { Content = "打开时暂停音乐" };
        _webLocal = new StackPanel();
        _webRoot = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _project = new TourProject();
        Content = BuildLayout();
        TemplateStatusText.Text = BuildTemplateStatus();
        // A layout built in code has no bindings, so PageEditor_Changed copies the page panel into the page.
        // Added before ConnectLayoutEvents, it runs before PageProperty_Changed stores the page and refreshes the preview.
        foreach (var box in new[] { PageNameBox, PageContentBox, PageFontSizeBox, PageCaptionWidthBox, PageCaptionHeightBox, PageLetterSpacingBox, PageLineHeightBox, PageKeyColorBox })
            box.TextChanged += PageEditor_Changed;
        foreach (var box in new ToggleButton[] { PageExpandBox, PageLockAspectBox, PageBoldBox, PageItalicBox, PageUnderlineBox, PageAutoPlayBox, PageStartPausedBox, PageLoopBox, PagePlayOnceBox, PagePlaySoundBox })
            box.Click += PageEditor_Changed;
        PageChromaBox.Checked += PageEditor_Changed;
        PageChromaBox.Unchecked += PageEditor_Changed;
        foreach (var box in new[] { PageFontBox, PageCaptionPositionBox, PageCaptionWritingBox, PageTextAlignBox, PageChromaColorBox })
            box.SelectionChanged += PageEditor_Changed;
        foreach (var slider in new[] { PageBackgroundTransparency, PageToleranceSlider, PageSoftnessSlider })
            slider.ValueChanged += PageEditor_Changed;
        PageFontBox.LostFocus += PageEditor_Changed;
        // Likewise the thumbnail mode is stored before SandThumbnail_Changed writes the sand table.
        SandThumbnailBox.Checked += SandThumbnailBox_Changed;
        SandThumbnailBox.Unchecked += SandThumbnailBox_Changed;
        ConnectLayoutEvents();
        ConnectWebPageEvents();
        // RemoveSceneFile_Click tells the remove buttons apart by the sender and drops that one of the scene's files.
        foreach (var button in new[] { RemoveMusicButton, RemoveVoiceOverButton, RemoveSkyMaskButton, RemoveGroundMaskButton, RemoveParticleButton, RemoveSandTableButton })
            button.Click += RemoveSceneFile_Click;
        // The page element the editor shows is the one the preview marks as selected.
        PageRendered += page => { if (_previewReady) _ = PanoWebView.ExecuteScriptAsync(Runtime.PreviewUiScript.SelectPageScript(System.Text.Json.JsonSerializer.Serialize(page?.Id ?? string.Empty))); };
        // ApplyAppearance swaps these for their light counterparts by name, and the layout reads their
        // brushes as dynamic resources, so a swap recolours it.
        foreach (var theme in new[] { "Dark", "ControlDark", "InputDark", "BlueDark", "Text", "TitlebarDark", "ActionDark", "ToolbarDark", "StatusDark" })
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/Themes/{theme}.xaml") });
        InitializeAppearance();
        InitializeEditorGestures();
        InitializeBatchSettings();
        _iconChoices = LoadIconChoices();
        IconStyleList.ItemsSource = _iconChoices;
        RefreshAll(true);
        InitializeProjectHistory();
        _savedProjectSnapshot = ProjectStore.Snapshot(_project);
        Loaded += async (_, _) => await TryAsync(InitializePanoWebViewAsync, true);
    }

    private static T With<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static TextBlock Caption(string text) => new() { Text = text, Margin = new Thickness(0, 8, 0, 2) };

    private static Button Captioned(Button button, string text)
    {
        button.Content = text;
        button.Margin = new Thickness(2);
        button.Padding = new Thickness(8, 3, 8, 3);
        return button;
    }

    private static Slider Range(Slider slider, double minimum, double maximum)
    {
        slider.Minimum = minimum;
        slider.Maximum = maximum;
        return slider;
    }

    private UIElement BuildLayout()
    {
        SetResourceReference(BackgroundProperty, "Page");
        SetResourceReference(ForegroundProperty, "Muted");
        // Controls whose theme style fixes a dark text colour read the theme's text brush instead.
        foreach (var type in new[] { typeof(CheckBox), typeof(RadioButton), typeof(TextBox) })
            Resources[type] = new Style(type) { Setters = { new Setter(ForegroundProperty, new DynamicResourceExtension("Muted")) } };
        ((Style)Resources[typeof(TextBox)]).Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("InputBack")));
        LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        LayoutRoot.RowDefinitions.Add(new RowDefinition());
        LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        RecentProjectsBox.MinWidth = 160;
        var importPackage = Captioned(new Button(), "导入项目包");
        importPackage.Click += ImportPackage_Click;
        var topBar = With(new WrapPanel { Margin = new Thickness(6) },
            Captioned(NewProjectButton, "新建"), Captioned(OpenButton, "打开"), RecentProjectsBox, Captioned(SaveButton, "保存"),
            Captioned(RedoButton, "重做"), Captioned(PackageProjectButton, Packaging.PtsConstants.PackageButtonText), importPackage, Captioned(ExportButton, "导出"),
            Captioned(ExportVideoButton, "导出视频"), Captioned(PlaybackPreviewButton, "播放预览"), Captioned(LicenseButton, "授权"),
            Captioned(AppearanceButton, "外观"), Captioned(HelpButton, "帮助"), ProjectTitleText);
        ProjectTitleText.Margin = new Thickness(12, 6, 0, 0);
        topBar.SetResourceReference(Panel.BackgroundProperty, "TitlebarBorder");
        ModuleTools.SetResourceReference(Panel.BackgroundProperty, "ToolbarBorder");
        LayoutRoot.Children.Add(topBar);

        // Each module button carries its module's name, which ModuleButton_Click parses.
        ModuleTools.Orientation = Orientation.Horizontal;
        ModuleTools.Margin = new Thickness(6, 0, 6, 6);
        var modules = Enum.GetValues<EditorModule>();
        for (var i = 0; i < ModuleButtons.Length; i++)
        {
            ModuleButtons[i].Tag = modules[i].ToString();
            ModuleTools.Children.Add(Captioned(ModuleButtons[i], ModuleName(modules[i])));
        }
        Grid.SetRow(ModuleTools, 1);
        LayoutRoot.Children.Add(ModuleTools);

        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        main.ColumnDefinitions.Add(new ColumnDefinition());
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        Grid.SetRow(main, 2);
        LayoutRoot.Children.Add(main);

        SceneList.AllowDrop = true;
        var scenes = new DockPanel { Margin = new Thickness(6) };
        var sceneButtons = With(new StackPanel { Orientation = Orientation.Horizontal }, Captioned(AddSceneButton, "添加场景"), Captioned(DeleteSceneButton, "删除场景"));
        DockPanel.SetDock(sceneButtons, Dock.Top);
        scenes.Children.Add(sceneButtons);
        scenes.Children.Add(SceneList);
        scenes.SetResourceReference(Panel.BackgroundProperty, "ControlMid");
        main.Children.Add(scenes);

        CanvasHint.Child = new TextBlock { Text = "添加场景后在此预览全景", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        PreviewHost.Children.Add(PanoWebView);
        PreviewHost.Children.Add(CanvasHint);
        Grid.SetColumn(PreviewHost, 1);
        main.Children.Add(PreviewHost);

        var side = With(new StackPanel { Margin = new Thickness(8) }, PanelTitleText, Captioned(PrimaryActionButton, ""),
            BuildGlobalPanel(), BuildViewPanel(), BuildHotspotPanel(), BuildPagePanel(), BuildAudioPanel(), BuildEffectsPanel(), BuildMaskPanel(), BuildSandTablePanel());
        PanelTitleText.FontSize = 16;
        PrimaryActionButton.SetResourceReference(BackgroundProperty, "BlueAction");
        PrimaryActionButton.SetResourceReference(BorderBrushProperty, "ActionBorder");
        PrimaryActionButton.Foreground = System.Windows.Media.Brushes.White;
        var sideScroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(sideScroll, 2);
        sideScroll.SetResourceReference(BackgroundProperty, "ControlBack");
        main.Children.Add(sideScroll);

        ImportStatusBar.Visibility = Visibility.Collapsed;
        ImportProgress.Width = 200;
        ImportStatusBar.Child = With(new StackPanel { Orientation = Orientation.Horizontal }, ImportStatusText, ImportProgress);
        var status = With(new DockPanel { Margin = new Thickness(6) }, ImportStatusBar, PreviewStatusText);
        Grid.SetRow(status, 3);
        status.SetResourceReference(Panel.BackgroundProperty, "StatusBorder");
        LayoutRoot.Children.Add(status);
        return LayoutRoot;
    }

    private StackPanel BuildGlobalPanel() => With(GlobalPanel, BrandNameText, BrandVersionText, Caption("项目名称"), ProjectNameBox,
        Check(LittlePlanetBox, "小行星开场"), Captioned(ProjectPresentationButton, "项目展示设置"), TemplateStatusText);

    private static CheckBox Check(CheckBox box, string text)
    {
        box.Content = text;
        box.Margin = new Thickness(0, 4, 0, 4);
        return box;
    }

    private StackPanel BuildViewPanel() => With(ViewPanel, Caption("场景名称"), SceneNameBox, Check(SceneAutoRoamBox, "自动漫游"),
        Captioned(BrowsePanoramaButton, "更换全景图"), PanoramaPathText, World3DPanel,
        Caption("水平视角"), Range(ViewHlookAtSlider, -180, 180), Caption("垂直视角"), Range(ViewVlookAtSlider, -90, 90),
        Caption("视场角"), Range(ViewFovSlider, 1, 179), Caption("最小视场角"), Range(ViewFovMinSlider, 1, 179), Caption("最大视场角"), Range(ViewFovMaxSlider, 1, 179),
        Caption("垂直最小"), Range(ViewVAovMinSlider, -90, 90), Caption("垂直最大"), Range(ViewVAovMaxSlider, -90, 90),
        Captioned(SaveInitialViewButton, "当前视角设为初始视角"));

    private StackPanel BuildHotspotPanel()
    {
        ElementTypeBox.ItemsSource = Enum.GetValues<SceneElementType>().Where(type => type != SceneElementType.None).ToArray();
        VideoSourceModeBox.ItemsSource = new[] { "本地视频", "网络视频" };
        LinkWindowUnitBox.ItemsSource = new[] { "%", "px" };
        SwitchEffectBox.ItemsSource = Enum.GetValues<HotspotSwitchType>();
        HotspotFontBox.ItemsSource = FontNames.Choices;
        HotspotTypeFilter.ItemsSource = new object[] { "全部类型" }.Concat(Enum.GetValues<SceneElementType>().Cast<object>()).ToArray();
        HotspotTypeFilter.SelectedIndex = 0;
        IconStyleList.Height = UserIconList.Height = SwitchSceneList.Height = AlbumAssetsList.Height = 120;
        ElementList.Height = 160;
        With(LinkWindowPanel, Caption("窗口宽度"), LinkWindowWidthBox, Caption("窗口高度"), LinkWindowHeightBox, LinkWindowUnitBox);
        With(SwitchConfigPanel, Check(ShowSceneNameBox, "显示场景名称"), SwitchSceneList, TargetSceneLabel, TargetSceneBox, Caption("切换效果"), SwitchEffectBox);
        TargetSceneLabel.Text = "目标场景";
        With(AlbumPanel, AlbumAssetsList, With(new StackPanel { Orientation = Orientation.Horizontal },
            Captioned(AlbumAssetButtons[0], "删除"), Captioned(AlbumAssetButtons[1], "上移"), Captioned(AlbumAssetButtons[2], "下移")));
        With(HotspotTextStylePanel, Caption("字体"), HotspotFontBox, Caption("字号"), Range(HotspotFontSizeSlider, 10, 96),
            Captioned(HotspotTextColorButton, "文字颜色"), Captioned(HotspotBackgroundButton, "背景颜色"), Caption("不透明度"), Range(HotspotOpacitySlider, 0, 1));
        HotspotBackgroundButton.Tag = "background"; // the tag HotspotColor_Click reads the background button by
        return With(HotspotPanel, CurrentItemTitle,
            Caption("搜索"), HotspotSearchBox, HotspotTypeFilter, HotspotGroupFilter, ElementList,
            With(new StackPanel { Orientation = Orientation.Horizontal }, Captioned(HotspotOrderButtons[0], "上移"), Captioned(HotspotOrderButtons[1], "下移")),
            Caption("分组"), HotspotGroupNameBox, With(new StackPanel { Orientation = Orientation.Horizontal },
                Captioned(HotspotGroupButtons[0], "添加分组"), Captioned(HotspotGroupButtons[1], "重命名"), Captioned(HotspotGroupButtons[2], "删除分组")),
            HotspotGroupAssignment, SceneElementSummary,
            Caption("图标"), IconStyleList, Captioned(BrowseIconButton, "自定义图标"), IconPathText, UserIconList,
            Caption("类型"), ElementTypeBox, VideoSourceModeBox, ItemUrlLabel, ItemUrlBox, Check(OpenInNewWindowBox, "在新窗口打开"), LinkWindowPanel,
            SwitchConfigPanel, Captioned(BrowseSourceButton, ""), HotspotSourceText, AlbumPanel,
            ItemNameLabel, ItemNameBox, Check(ShowTitleBox, "显示标题"), ItemTextLabel, ItemTextBox, HotspotTextStylePanel,
            Caption("水平位置"), AthBox, Caption("垂直位置"), AtvBox, Captioned(MoveToCurrentViewButton, "移到当前视角"),
            With(new WrapPanel(), Captioned(HotspotSubtitlesButton, "字幕"), Captioned(HotspotInteractionsButton, "交互"), Captioned(HotspotPresentationButton, "展示"),
                Captioned(HotspotRichButton, "富文本"), Captioned(HotspotLanguagesButton, "多语言")),
            HotspotDetailsPanel, Captioned(FinishHotspotButton, "完成"), Captioned(DeleteHotspotButton, "删除热点"));
    }

    private StackPanel BuildPagePanel()
    {
        PageKindBox.ItemsSource = new[] { "图片", "视频", "文字", "网页", "序列帧", "三维模型", "数字人", "可移动模型" };
        PageCaptionPositionBox.ItemsSource = new[] { "上", "下", "左", "右" };
        PageCaptionWritingBox.ItemsSource = new[] { "横排", "竖排" };
        PageTextAlignBox.ItemsSource = new[] { "左对齐", "居中", "右对齐" };
        PageChromaColorBox.ItemsSource = new[] { "绿色", "蓝色" };
        PageFontBox.IsEditable = true;
        PageList.Height = 140;
        PageNameBox.Name = nameof(PageNameBox);
        PageFontBox.Name = nameof(PageFontBox);
        PageFontSizeBox.Name = nameof(PageFontSizeBox);
        PageContentBox.Name = nameof(PageContentBox);
        With(PageWebPanel, Caption("来源"), _webSource, _webLocal, Caption("打开方式"), _webMode, _webPopup, _webPause,
            Caption("桌面宽 / 高"), _webDesktopWidth, _webDesktopHeight, _webDesktopUnit, Caption("手机宽 / 高"), _webMobileWidth, _webMobileHeight, _webMobileUnit);
        With(PageTextStylePanel, Caption("字体"), PageFontBox, Caption("字号"), PageFontSizeBox, PageTextSwatches, Captioned(PageTextColorButton, "文字颜色"),
            PageBackgroundSwatches, Captioned(PageBackgroundColorButton, "背景颜色"), Caption("背景透明度"), Range(PageBackgroundTransparency, 0, 100));
        var editPicture = Captioned(new Button(), "编辑图片");
        editPicture.Click += EditPicture_Click;
        With(PageImageTypographyPanel, editPicture, Caption("标题位置"), PageCaptionPositionBox, PageCaptionWritingBox, Caption("标题宽 / 高"), PageCaptionWidthBox, PageCaptionHeightBox,
            PageTextAlignBox, Check(PageBoldBox, "粗体"), Check(PageItalicBox, "斜体"), Check(PageUnderlineBox, "下划线"),
            Caption("字间距"), PageLetterSpacingBox, Caption("行高"), PageLineHeightBox);
        With(PagePlaybackPanel, Captioned(PageSubtitlesButton, "字幕"), PageAutoPlayBox, PageStartPausedBox);
        PageAutoPlayBox.Content = "自动播放";
        PageStartPausedBox.Content = "开始时暂停";
        PagePlayOnceBox.Content = "播放一次";
        PageLoopBox.Content = "循环";
        With(PageHumanAudioPanel, PagePlayOnceBox, PageLoopBox, Check(PagePlaySoundBox, "播放声音"), Captioned(PageAudioSourceButton, "选择音频"),
            PageAudioSourceText, Captioned(PageClearAudioButton, "清除音频"));
        With(PageChromaPanel, Check(PageChromaBox, "抠像"), PageChromaColorBox, Captioned(PagePickColorButton, "取色"), PageKeyColorBox,
            Caption("容差"), Range(PageToleranceSlider, 0, 1), Caption("柔化"), Range(PageSoftnessSlider, 0, 1));
        return With(PagePanel, Caption("新元素类型"), PageKindBox,
            With(new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 }, Caption("水平"), PageXBox, Caption("垂直"), PageYBox, Caption("宽"), PageWidthBox, Caption("高"), PageHeightBox),
            Captioned(AddPageButton, "添加元素"), PageList, Caption("名称"), PageNameBox, Check(PageExpandBox, "点击放大"), Check(PageLockAspectBox, "锁定比例"),
            PageContentLabel, PageContentBox, PageWebDragHint, PageWebPanel, Captioned(PageSourceButton, ""), Check(PageInteractionBox, "允许交互"), PageObjectPanel,
            PageTextStylePanel, With(new WrapPanel(), Captioned(PageGalleryButton, "画廊"), Captioned(PageRichButton, "富文本"), Captioned(PageLanguagesButton, "多语言"),
                Captioned(PageInteractionsButton, "交互"), Captioned(PagePresentationButton, "展示")),
            PageImageTypographyPanel, PagePlaybackPanel, PageHumanAudioPanel, PageChromaPanel,
            With(new WrapPanel(), Captioned(PageCenterButton, "居中到视角"), Captioned(PageResetButton, "重置样式"), Captioned(PageDeleteButton, "删除元素")));
    }

    // The web page controls are built here, so they are wired here rather than in ConnectLayoutEvents.
    private void ConnectWebPageEvents()
    {
        var layoutButton = Captioned(new Button(), "调整布局");
        layoutButton.Click += AdjustPageLayout_Click;
        // A window built in code has no name scope of its own, and FindName looks the button up there.
        NameScope.SetNameScope(this, new NameScope());
        RegisterName(UiStrings.WebLayoutButtonName(), layoutButton);
        PageWebPanel.Children.Add(layoutButton);
        var browsePage = Captioned(new Button(), "选择网页文件");
        browsePage.Click += BrowseWebPage_Click;
        var browseFolder = Captioned(new Button(), "选择网页根文件夹");
        browseFolder.Click += BrowseWebFolder_Click;
        With(_webLocal, browsePage, browseFolder, _webRoot);
        _webSource.SelectionChanged += WebSource_SelectionChanged;
        _webMode.SelectionChanged += WebOptions_Changed;
        _webDesktopUnit.SelectionChanged += WebOptions_Changed;
        _webMobileUnit.SelectionChanged += WebOptions_Changed;
        foreach (var box in new[] { _webDesktopWidth, _webDesktopHeight, _webMobileWidth, _webMobileHeight }) box.LostFocus += WebOptions_Changed;
        foreach (var box in new[] { _webPopup, _webPause }) box.Click += WebOptions_Changed;
    }

    private StackPanel BuildAudioPanel() => With(AudioPanel, Caption("背景音乐"), Captioned(BrowseMusicButton, "选择音乐"), BackgroundMusicPathText,
        Check(MusicLoopBox, "循环"), Check(MusicAcrossScenesBox, "跨场景播放"), Caption("音量"), Range(MusicVolumeSlider, 0, 1), Captioned(RemoveMusicButton, "移除音乐"),
        Caption("解说"), Captioned(BrowseVoiceOverButton, "选择解说"), VoiceOverPathText, Check(VoiceLoopBox, "循环"), Caption("音量"), Range(VoiceVolumeSlider, 0, 1),
        Captioned(RemoveVoiceOverButton, "移除解说"));

    private StackPanel BuildEffectsPanel()
    {
        RainBox.ItemsSource = SnowBox.ItemsSource = ParticleStrengthBox.ItemsSource = Enum.GetValues<EffectStrength>();
        return With(EffectsPanel, Captioned(EditPictureButton, "画面调整"), Check(SunEnabledBox, "太阳光晕"), Caption("太阳水平位置"), Range(SunAthSlider, -180, 180),
            Caption("太阳垂直位置"), Range(SunAtvSlider, -90, 90), Caption("雨"), RainBox, Caption("雪"), SnowBox,
            Caption("自定义粒子"), Captioned(BrowseParticleButton, "选择粒子图片"), ParticlePathText, ParticleStrengthBox, Caption("粒子大小"), Range(ParticleScaleSlider, 0.1, 3),
            Captioned(RemoveParticleButton, "移除粒子"));
    }

    private StackPanel BuildMaskPanel() => With(MaskPanel, Caption("天空遮罩"), Captioned(BrowseSkyMaskButton, "选择天空图片"), Check(SkyFixedBox, "固定"), SkyMaskPathText,
        Caption("缩放"), Range(SkyScaleSlider, 0.1, 3), Caption("边界"), Range(SkyBoundarySlider, -90, 90), Captioned(RemoveSkyMaskButton, "移除天空遮罩"),
        Caption("地面遮罩"), Captioned(BrowseGroundMaskButton, "选择地面图片"), Check(GroundFixedBox, "固定"), GroundMaskPathText,
        Caption("缩放"), Range(GroundScaleSlider, 0.1, 3), Caption("边界"), Range(GroundBoundarySlider, -90, 90), Captioned(RemoveGroundMaskButton, "移除地面遮罩"));

    private StackPanel BuildSandTablePanel()
    {
        SandEditor.Height = 200;
        SandEditor.Background = System.Windows.Media.Brushes.LightGray;
        SandSpotsList.Height = 100;
        SandEditor.SizeChanged += (_, _) => DrawSandEditor();
        var sandImage = Captioned(new Button(), "选择沙盘图片");
        sandImage.Click += PickSandImage_OnClick;
        return With(SandTablePanel, Check(SandThumbnailBox, "缩略图模式"), Captioned(BrowseSandTableButton, "关联其他场景"), sandImage, SandTablePathText,
            Captioned(RemoveSandTableButton, "移除沙盘"), Caption("目标场景"), SandTargetBox, SandEditor, SandSpotsList, Captioned(DeleteSandSpotButton, "删除点位"),
            Check(SandTableAutoOpenBox, "自动打开"), Caption("缩放"), Range(SandScaleSlider, 0.05, 2), Check(SandRadarBox, "雷达"), Caption("朝向"), Range(SandHeadingSlider, -180, 180),
            Caption("左 / 上"), SandLeftBox, SandTopBox, Captioned(ResetSandTableButton, "重置沙盘"));
    }
}
