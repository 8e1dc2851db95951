/*
 * Declares the main window's controls as internal fields and subscribes their events to the
 * window's handlers. Each field initializer creates a bare control, so every field holds an
 * instance before any constructor body runs and before any layout code uses it.
 * ConnectLayoutEvents then routes each control's user action to a handler, grouped by panel: top
 * bar, canvas, project, scene view, hotspot, pages, audio, effects, masks, sand table and scene
 * list. Many handlers are shared between controls or panels, so a handler has only its sender and
 * event arguments to tell which control fired it.
 */
using System.Windows;
using System.Windows.Controls;

namespace PanotourStudio;

public partial class MainWindow
{
    // ==================== Top bar ====================
    internal Border ImportStatusBar = new();
    /// <summary>
    /// The import status bar, its text and its progress bar are kept together so import progress
    /// can be shown in the top bar.
    /// </summary>
    internal TextBlock ImportStatusText = new();
    internal ProgressBar ImportProgress = new();
    internal Button NewProjectButton = new();
    internal ComboBox RecentProjectsBox = new();
    internal TextBlock ProjectTitleText = new();
    internal Button OpenButton = new();
    internal Button LicenseButton = new();
    internal Button RedoButton = new();
    internal Button SaveButton = new();
    internal Button PackageProjectButton = new();
    internal Button ExportButton = new();
    internal Button ExportVideoButton = new();
    internal Button PlaybackPreviewButton = new();
    internal Button AppearanceButton = new();
    internal Button HelpButton = new();
    internal StackPanel ModuleTools = new();
    /// <summary>
    /// Eight module buttons share ModuleButton_Click below. WPF passes the clicked button as
    /// sender, which is the only way that handler can tell the eight apart.
    /// </summary>
    internal Button[] ModuleButtons = { new(), new(), new(), new(), new(), new(), new(), new() };

    // ==================== Canvas ====================
    internal Grid PreviewHost = new();
    /// <summary>
    /// A WebView2 built with new() has no browser core yet; CoreWebView2 stays null until
    /// EnsureCoreWebView2Async finishes or Source is set, so code that scripts the preview must
    /// wait for that.
    /// </summary>
    internal Microsoft.Web.WebView2.Wpf.WebView2 PanoWebView = new();
    internal Border CanvasHint = new();
    internal TextBlock PanelTitleText = new();
    /// <summary>
    /// The primary action button always runs AddElement_Click, whatever caption it shows in the
    /// current module.
    /// </summary>
    internal Button PrimaryActionButton = new();
    internal Button HotspotSubtitlesButton = new();
    internal Button HotspotInteractionsButton = new();
    internal Button HotspotPresentationButton = new();
    internal Button HotspotRichButton = new();
    internal Button HotspotLanguagesButton = new();
    internal Button FinishHotspotButton = new();
    internal Button DeleteHotspotButton = new();

    // ==================== Project ====================
    internal StackPanel GlobalPanel = new();
    internal Button ProjectPresentationButton = new();
    internal TextBlock BrandNameText = new();
    internal TextBlock BrandVersionText = new();
    internal TextBox ProjectNameBox = new();
    internal CheckBox LittlePlanetBox = new();
    internal TextBlock TemplateStatusText = new();

    // ==================== Scene view ====================
    internal StackPanel ViewPanel = new();
    internal TextBox SceneNameBox = new();
    internal CheckBox SceneAutoRoamBox = new();
    internal Button BrowsePanoramaButton = new();
    internal TextBlock PanoramaPathText = new();
    internal StackPanel World3DPanel = new();
    /// <summary>
    /// All seven view sliders report through SceneView_Changed. Slider.ValueChanged also fires when
    /// Value is set in code or coerced by a new Minimum or Maximum, so loading a scene into these
    /// sliders raises the handler as well.
    /// </summary>
    internal Slider ViewHlookAtSlider = new();
    internal Slider ViewVlookAtSlider = new();
    internal Slider ViewFovSlider = new();
    internal Slider ViewFovMinSlider = new();
    internal Slider ViewFovMaxSlider = new();
    internal Slider ViewVAovMinSlider = new();
    internal Slider ViewVAovMaxSlider = new();
    internal Button SaveInitialViewButton = new();

    // ==================== Hotspot ====================
    internal StackPanel HotspotPanel = new();
    internal TextBlock CurrentItemTitle = new();
    internal ListBox IconStyleList = new();
    internal Button BrowseIconButton = new();
    internal TextBlock IconPathText = new();
    internal ListBox UserIconList = new();
    internal ComboBox ElementTypeBox = new();
    internal ComboBox VideoSourceModeBox = new();
    internal TextBlock ItemUrlLabel = new();
    internal TextBox ItemUrlBox = new();
    internal CheckBox OpenInNewWindowBox = new();
    internal StackPanel LinkWindowPanel = new();
    /// <summary>
    /// The width and height boxes commit on LostFocus instead of TextChanged, so a partly typed
    /// size such as "8" on the way to "800" is never applied; the value reaches
    /// ItemProperty_Changed only when focus leaves the box.
    /// </summary>
    internal TextBox LinkWindowWidthBox = new();
    internal TextBox LinkWindowHeightBox = new();
    internal ComboBox LinkWindowUnitBox = new();
    internal StackPanel SwitchConfigPanel = new();
    internal CheckBox ShowSceneNameBox = new();
    internal ListBox SwitchSceneList = new();
    internal TextBlock TargetSceneLabel = new();
    internal ComboBox TargetSceneBox = new();
    internal ComboBox SwitchEffectBox = new();
    internal Button BrowseSourceButton = new();
    internal TextBlock HotspotSourceText = new();
    internal StackPanel AlbumPanel = new();
    internal ListBox AlbumAssetsList = new();
    /// <summary>
    /// Three album buttons share AlbumAsset_Click, so that handler must tell them apart by sender.
    /// </summary>
    internal Button[] AlbumAssetButtons = { new(), new(), new() };
    internal TextBlock ItemNameLabel = new();
    internal TextBox ItemNameBox = new();
    internal CheckBox ShowTitleBox = new();
    internal TextBlock ItemTextLabel = new();
    internal TextBox ItemTextBox = new();
    internal StackPanel HotspotTextStylePanel = new();
    internal ComboBox HotspotFontBox = new();
    internal Slider HotspotFontSizeSlider = new();
    internal Button HotspotTextColorButton = new();
    internal Button HotspotBackgroundButton = new();
    internal Slider HotspotOpacitySlider = new();
    internal StackPanel HotspotDetailsPanel = new();
    /// <summary>
    /// The two position boxes use TextChanged, so every keystroke and every assignment to Text from
    /// code reaches ItemProperty_Changed, including half-typed numbers such as "-" or "12.".
    /// </summary>
    internal TextBox AthBox = new();
    internal TextBox AtvBox = new();
    internal Button MoveToCurrentViewButton = new();
    internal TextBlock SceneElementSummary = new();
    internal TextBox HotspotSearchBox = new();
    internal ComboBox HotspotTypeFilter = new();
    internal ComboBox HotspotGroupFilter = new();
    internal TextBox HotspotGroupNameBox = new();
    /// <summary>
    /// HotspotGroup_Click serves all three group buttons and HotspotOrder_Click both order buttons
    /// below; each picks its action by the sender's place in its array (add, rename, remove; up, down).
    /// </summary>
    internal Button[] HotspotGroupButtons = { new(), new(), new() };
    internal ListBox ElementList = new();
    internal Button[] HotspotOrderButtons = { new(), new() };
    internal ComboBox HotspotGroupAssignment = new();

    // ==================== Pages ====================
    internal StackPanel PagePanel = new();
    internal ComboBox PageKindBox = new();
    internal Button AddPageButton = new();
    internal ListBox PageList = new();
    internal TextBox PageNameBox = new();
    internal CheckBox PageExpandBox = new();
    internal CheckBox PageLockAspectBox = new();
    internal TextBlock PageContentLabel = new();
    internal TextBox PageContentBox = new();
    internal StackPanel PageWebPanel = new();
    internal TextBlock PageWebDragHint = new();
    internal Button PageSourceButton = new();
    internal CheckBox PageInteractionBox = new();
    internal StackPanel PageObjectPanel = new();
    internal StackPanel PageTextStylePanel = new();
    internal ComboBox PageFontBox = new();
    internal TextBox PageFontSizeBox = new();
    internal WrapPanel PageTextSwatches = new();
    internal Button PageTextColorButton = new();
    internal WrapPanel PageBackgroundSwatches = new();
    internal Button PageBackgroundColorButton = new();
    internal Slider PageBackgroundTransparency = new();
    internal Button PageGalleryButton = new();
    internal Button PageRichButton = new();
    internal Button PageLanguagesButton = new();
    internal Button PageInteractionsButton = new();
    internal Button PagePresentationButton = new();
    internal StackPanel PageImageTypographyPanel = new();
    internal ComboBox PageCaptionPositionBox = new();
    internal ComboBox PageCaptionWritingBox = new();
    internal TextBox PageCaptionWidthBox = new();
    internal TextBox PageCaptionHeightBox = new();
    internal ComboBox PageTextAlignBox = new();
    internal CheckBox PageBoldBox = new();
    internal CheckBox PageItalicBox = new();
    internal CheckBox PageUnderlineBox = new();
    internal TextBox PageLetterSpacingBox = new();
    internal TextBox PageLineHeightBox = new();
    internal StackPanel PagePlaybackPanel = new();
    internal Button PageSubtitlesButton = new();
    /// <summary>
    /// Radio buttons in these pairs are wired through Click below, so only a user's choice reaches
    /// PageProperty_Changed; setting IsChecked in code to show a page's settings raises nothing.
    /// </summary>
    internal RadioButton PageAutoPlayBox = new();
    internal RadioButton PageStartPausedBox = new();
    internal StackPanel PageHumanAudioPanel = new();
    internal RadioButton PagePlayOnceBox = new();
    internal RadioButton PageLoopBox = new();
    internal CheckBox PagePlaySoundBox = new();
    internal Button PageAudioSourceButton = new();
    internal TextBlock PageAudioSourceText = new();
    internal Button PageClearAudioButton = new();
    internal StackPanel PageChromaPanel = new();
    internal CheckBox PageChromaBox = new();
    internal ComboBox PageChromaColorBox = new();
    internal Button PagePickColorButton = new();
    internal TextBox PageKeyColorBox = new();
    internal Slider PageToleranceSlider = new();
    internal Slider PageSoftnessSlider = new();
    internal Button PageCenterButton = new();
    internal Button PageResetButton = new();
    internal Button PageDeleteButton = new();

    // ==================== Audio ====================
    internal StackPanel AudioPanel = new();
    internal Button BrowseMusicButton = new();
    internal TextBlock BackgroundMusicPathText = new();
    internal CheckBox MusicLoopBox = new();
    internal CheckBox MusicAcrossScenesBox = new();
    internal Slider MusicVolumeSlider = new();
    internal Button RemoveMusicButton = new();
    internal Button BrowseVoiceOverButton = new();
    internal TextBlock VoiceOverPathText = new();
    internal CheckBox VoiceLoopBox = new();
    internal Slider VoiceVolumeSlider = new();
    internal Button RemoveVoiceOverButton = new();

    // ==================== Effects ====================
    internal StackPanel EffectsPanel = new();
    internal Button EditPictureButton = new();
    internal CheckBox SunEnabledBox = new();
    internal Slider SunAthSlider = new();
    internal Slider SunAtvSlider = new();
    internal ComboBox RainBox = new();
    internal ComboBox SnowBox = new();
    internal Button BrowseParticleButton = new();
    internal TextBlock ParticlePathText = new();
    internal ComboBox ParticleStrengthBox = new();
    internal Slider ParticleScaleSlider = new();
    internal Button RemoveParticleButton = new();

    // ==================== Masks ====================
    internal StackPanel MaskPanel = new();
    internal Button BrowseSkyMaskButton = new();
    internal CheckBox SkyFixedBox = new();
    internal TextBlock SkyMaskPathText = new();
    internal Slider SkyScaleSlider = new();
    internal Slider SkyBoundarySlider = new();
    internal Button RemoveSkyMaskButton = new();
    internal Button BrowseGroundMaskButton = new();
    internal CheckBox GroundFixedBox = new();
    internal TextBlock GroundMaskPathText = new();
    internal Slider GroundScaleSlider = new();
    internal Slider GroundBoundarySlider = new();
    internal Button RemoveGroundMaskButton = new();

    // ==================== Sand Table ====================
    internal StackPanel SandTablePanel = new();
    internal CheckBox SandThumbnailBox = new();
    internal Button BrowseSandTableButton = new();
    internal TextBlock SandTablePathText = new();
    internal Button RemoveSandTableButton = new();
    internal ComboBox SandTargetBox = new();
    /// <summary>
    /// A WPF Canvas takes mouse input only where it is hit-testable, which means over its children
    /// or where a non-null Background is painted; clicks on empty, unpainted space never reach the
    /// sand-table drag handlers.
    /// </summary>
    internal Canvas SandEditor = new();
    internal ListBox SandSpotsList = new();
    internal Button DeleteSandSpotButton = new();
    internal CheckBox SandTableAutoOpenBox = new();
    internal Slider SandScaleSlider = new();
    internal CheckBox SandRadarBox = new();
    internal Slider SandHeadingSlider = new();
    internal TextBox SandLeftBox = new();
    internal TextBox SandTopBox = new();
    internal Button ResetSandTableButton = new();

    // ==================== Scenes ====================
    internal Button AddSceneButton = new();
    internal Button DeleteSceneButton = new();
    internal ListBox SceneList = new();

    /// <summary>
    /// Subscribes every control event once, with +=. Running it a second time would add each
    /// handler again, so every event would then call its handler twice. Subscriptions are never
    /// removed, which suits controls that live as long as the window.
    /// </summary>
    private void ConnectLayoutEvents()
    {
        // The top bar wires one handler per button; each button has its own action here, with no
        // shared handlers.
        NewProjectButton.Click += New_Click;
        // SelectionChanged also fires when the selection is changed or cleared in code, for
        // example while the recent list is refilled, so RecentProject_Changed can run without a
        // user choice.
        RecentProjectsBox.SelectionChanged += RecentProject_Changed;
        OpenButton.Click += Open_Click;
        LicenseButton.Click += License_Click;
        RedoButton.Click += Redo_Click;
        SaveButton.Click += Save_Click;
        PackageProjectButton.Click += PackageProject_Click;
        ExportButton.Click += ExportClick;
        ExportVideoButton.Click += ExportVideo_Click;
        PlaybackPreviewButton.Click += PlaybackPreview_Click;
        AppearanceButton.Click += Appearance_Click;
        // The help button is routed to OpenWebsite_Click, not to a dedicated help handler.
        HelpButton.Click += OpenWebsite_Click;
        foreach (var moduleButton in ModuleButtons) moduleButton.Click += ModuleButton_Click;

        // Canvas buttons for subtitles, interactions, presentation, rich text and languages use
        // the same five handlers as the matching page buttons further down, so those handlers must
        // work for both a hotspot and a page.
        PrimaryActionButton.Click += AddElement_Click;
        HotspotSubtitlesButton.Click += EditSubtitles_Click;
        HotspotInteractionsButton.Click += EditInteractions_Click;
        HotspotPresentationButton.Click += EditPresentation_Click;
        HotspotRichButton.Click += EditRichText_Click;
        HotspotLanguagesButton.Click += EditLanguages_Click;
        FinishHotspotButton.Click += FinishHotspot_Click;
        DeleteHotspotButton.Click += DeleteElement_OnClick;

        ProjectPresentationButton.Click += EditProjectPresentation_Click;
        // The project name fires on every keystroke. The little-planet box uses Checked and
        // Unchecked, which WPF also raises when IsChecked is set in code, so filling the project
        // panel can reach ProjectOption_Changed.
        ProjectNameBox.TextChanged += ProjectProperty_Changed;
        LittlePlanetBox.Checked += ProjectOption_Changed;
        LittlePlanetBox.Unchecked += ProjectOption_Changed;

        SceneNameBox.TextChanged += SceneProperty_Changed;
        SceneAutoRoamBox.Click += SceneAutoRoam_Click;
        BrowsePanoramaButton.Click += BrowsePanorama_Click;
        ViewHlookAtSlider.ValueChanged += SceneView_Changed;
        ViewVlookAtSlider.ValueChanged += SceneView_Changed;
        ViewFovSlider.ValueChanged += SceneView_Changed;
        ViewFovMinSlider.ValueChanged += SceneView_Changed;
        ViewFovMaxSlider.ValueChanged += SceneView_Changed;
        ViewVAovMinSlider.ValueChanged += SceneView_Changed;
        ViewVAovMaxSlider.ValueChanged += SceneView_Changed;
        SaveInitialViewButton.Click += SaveCurrentViewAsInitial_Click;

        // Icon lists apply a choice on double-click only, so a single click or a keyboard move of
        // the selection changes nothing.
        IconStyleList.MouseDoubleClick += IconStyleList_MouseDoubleClick;
        BrowseIconButton.Click += BrowseIcon_Click;
        UserIconList.MouseDoubleClick += UserIconList_MouseDoubleClick;
        // ElementTypeBox, the URL, name, text and position boxes and several toggles all feed
        // ItemProperty_Changed, so that one handler must read the whole hotspot form rather than
        // the one control that changed.
        ElementTypeBox.SelectionChanged += ItemProperty_Changed;
        VideoSourceModeBox.SelectionChanged += VideoSourceMode_Changed;
        ItemUrlBox.TextChanged += ItemProperty_Changed;
        // Checked and Unchecked are both needed because each covers one direction of the toggle;
        // they also fire when IsChecked is assigned in code.
        OpenInNewWindowBox.Checked += ItemProperty_Changed;
        OpenInNewWindowBox.Unchecked += ItemProperty_Changed;
        LinkWindowWidthBox.LostFocus += ItemProperty_Changed;
        LinkWindowHeightBox.LostFocus += ItemProperty_Changed;
        LinkWindowUnitBox.SelectionChanged += ItemProperty_Changed;
        ShowSceneNameBox.Checked += ItemProperty_Changed;
        ShowSceneNameBox.Unchecked += ItemProperty_Changed;
        // The switch-scene list and the switch-effect box have their own handlers, while the
        // target scene box goes through the general ItemProperty_Changed.
        SwitchSceneList.SelectionChanged += SwitchSceneList_SelectionChanged;
        TargetSceneBox.SelectionChanged += ItemProperty_Changed;
        SwitchEffectBox.SelectionChanged += SwitchEffectBox_SelectionChanged;
        BrowseSourceButton.Click += BrowseSource_Click;
        foreach (var albumButton in AlbumAssetButtons) albumButton.Click += AlbumAsset_Click;
        ItemNameBox.TextChanged += ItemProperty_Changed;
        ShowTitleBox.Checked += ItemProperty_Changed;
        ShowTitleBox.Unchecked += ItemProperty_Changed;
        ItemTextBox.TextChanged += ItemProperty_Changed;
        // Font, font size and opacity share HotspotTextStyle_Changed, while the two colour buttons
        // share HotspotColor_Click, which must choose text or background colour from the sender.
        HotspotFontBox.SelectionChanged += HotspotTextStyle_Changed;
        HotspotFontSizeSlider.ValueChanged += HotspotTextStyle_Changed;
        HotspotTextColorButton.Click += HotspotColor_Click;
        HotspotBackgroundButton.Click += HotspotColor_Click;
        HotspotOpacitySlider.ValueChanged += HotspotTextStyle_Changed;
        AthBox.TextChanged += ItemProperty_Changed;
        AtvBox.TextChanged += ItemProperty_Changed;
        MoveToCurrentViewButton.Click += MoveSelectedToCurrentView_Click;
        // The search text and both filter boxes share HotspotFilter_Changed, so each keystroke in
        // the search box refilters the element list.
        HotspotSearchBox.TextChanged += HotspotFilter_Changed;
        HotspotTypeFilter.SelectionChanged += HotspotFilter_Changed;
        HotspotGroupFilter.SelectionChanged += HotspotFilter_Changed;
        foreach (var groupButton in HotspotGroupButtons) groupButton.Click += HotspotGroup_Click;
        // ElementList selection drives which hotspot the panel edits; the order buttons act on
        // that list's current selection.
        ElementList.SelectionChanged += ElementListSelectionChanged;
        foreach (var orderButton in HotspotOrderButtons) orderButton.Click += HotspotOrder_Click;
        HotspotGroupAssignment.SelectionChanged += HotspotGroupAssignment_Changed;

        // PageProperty_Changed serves most page controls through a mix of TextChanged,
        // SelectionChanged, ValueChanged, Click and Checked/Unchecked, so it runs both for user
        // edits and for code that sets text, selections, slider values or the chroma box's
        // IsChecked.
        PageKindBox.SelectionChanged += PageKindChanged;
        AddPageButton.Click += AddPage_Click;
        PageList.SelectionChanged += PageList_SelectionChanged;
        PageNameBox.TextChanged += PageProperty_Changed;
        // Page check boxes use Click rather than Checked/Unchecked, so assigning IsChecked while a
        // page is shown does not write back into that page.
        PageExpandBox.Click += PageProperty_Changed;
        PageLockAspectBox.Click += PageProperty_Changed;
        PageContentBox.TextChanged += PageProperty_Changed;
        PageSourceButton.Click += PageSource_Click;
        PageInteractionBox.Click += PageInteractionChanged;
        // The font box is wired to both LostFocus and SelectionChanged, so picking a font and then
        // leaving the box calls PageProperty_Changed twice for one change.
        PageFontBox.LostFocus += PageProperty_Changed;
        PageFontBox.SelectionChanged += PageProperty_Changed;
        PageFontSizeBox.TextChanged += PageProperty_Changed;
        // Text colour and background colour buttons share PagePalette_Click, which must choose the
        // target from the sender.
        PageTextColorButton.Click += PagePalette_Click;
        PageBackgroundColorButton.Click += PagePalette_Click;
        PageBackgroundTransparency.ValueChanged += PageProperty_Changed;
        PageGalleryButton.Click += AddGallery_Click;
        PageRichButton.Click += EditRichText_Click;
        PageLanguagesButton.Click += EditLanguages_Click;
        PageInteractionsButton.Click += EditInteractions_Click;
        PagePresentationButton.Click += EditPresentation_Click;
        PageCaptionPositionBox.SelectionChanged += PageProperty_Changed;
        PageCaptionWritingBox.SelectionChanged += PageProperty_Changed;
        PageCaptionWidthBox.TextChanged += PageProperty_Changed;
        PageCaptionHeightBox.TextChanged += PageProperty_Changed;
        PageTextAlignBox.SelectionChanged += PageProperty_Changed;
        PageBoldBox.Click += PageProperty_Changed;
        PageItalicBox.Click += PageProperty_Changed;
        PageUnderlineBox.Click += PageProperty_Changed;
        PageLetterSpacingBox.TextChanged += PageProperty_Changed;
        PageLineHeightBox.TextChanged += PageProperty_Changed;
        // The page subtitles button reuses EditSubtitles_Click from the hotspot canvas button.
        PageSubtitlesButton.Click += EditSubtitles_Click;
        PageAutoPlayBox.Click += PageProperty_Changed;
        PageStartPausedBox.Click += PageProperty_Changed;
        PagePlayOnceBox.Click += PageProperty_Changed;
        PageLoopBox.Click += PageProperty_Changed;
        PagePlaySoundBox.Click += PageProperty_Changed;
        // The audio source button goes to PickAudio, a handler named outside the usual _Click
        // pattern, and the clear button has its own handler.
        PageAudioSourceButton.Click += PickAudio;
        PageClearAudioButton.Click += PageClearAudio_Click;
        // The chroma toggle uses Checked/Unchecked, unlike the other page boxes, so setting its
        // IsChecked in code does reach PageProperty_Changed.
        PageChromaBox.Checked += PageProperty_Changed;
        PageChromaBox.Unchecked += PageProperty_Changed;
        PageChromaColorBox.SelectionChanged += PageProperty_Changed;
        PagePickColorButton.Click += PagePickColor_Click;
        PageKeyColorBox.TextChanged += PageProperty_Changed;
        PageToleranceSlider.ValueChanged += PageProperty_Changed;
        PageSoftnessSlider.ValueChanged += PageProperty_Changed;
        PageCenterButton.Click += PageCenter_Click;
        PageResetButton.Click += PageReset_Click;
        PageDeleteButton.Click += DeletePage;

        BrowseMusicButton.Click += BrowseBackgroundMusic_Click;
        // Music loop, across-scenes, volume and both voice settings share AudioSettings_Changed;
        // browsing for a file uses separate handlers per track.
        MusicLoopBox.Checked += AudioSettings_Changed;
        MusicLoopBox.Unchecked += AudioSettings_Changed;
        MusicAcrossScenesBox.Checked += AudioSettings_Changed;
        MusicAcrossScenesBox.Unchecked += AudioSettings_Changed;
        MusicVolumeSlider.ValueChanged += AudioSettings_Changed;
        // RemoveMedia_Click is shared by six remove buttons in the audio, effects, mask and
        // sand-table panels. It must choose what to clear from the sender.
        RemoveMusicButton.Click += RemoveMedia_Click;
        BrowseVoiceOverButton.Click += BrowseVoiceOver_Click;
        VoiceLoopBox.Checked += AudioSettings_Changed;
        VoiceLoopBox.Unchecked += AudioSettings_Changed;
        VoiceVolumeSlider.ValueChanged += AudioSettings_Changed;
        RemoveVoiceOverButton.Click += RemoveMedia_Click;

        // Picture adjustment opens through its own handler; the sun, rain, snow and particle
        // controls share Effects_Changed.
        EditPictureButton.Click += EditPictureAdjustmentClicked;
        SunEnabledBox.Checked += Effects_Changed;
        SunEnabledBox.Unchecked += Effects_Changed;
        SunAthSlider.ValueChanged += Effects_Changed;
        SunAtvSlider.ValueChanged += Effects_Changed;
        RainBox.SelectionChanged += Effects_Changed;
        SnowBox.SelectionChanged += Effects_Changed;
        // Browsing for a particle file is separate from Effects_Changed, while particle strength
        // and scale go through it.
        BrowseParticleButton.Click += BrowseParticle_Click;
        ParticleStrengthBox.SelectionChanged += Effects_Changed;
        ParticleScaleSlider.ValueChanged += Effects_Changed;
        RemoveParticleButton.Click += RemoveMedia_Click;

        BrowseSkyMaskButton.Click += BrowseSkyMask_Click;
        // Sky and ground mask controls share Mask_Changed, so that handler must update both masks
        // or work out which one changed.
        SkyFixedBox.Checked += Mask_Changed;
        SkyFixedBox.Unchecked += Mask_Changed;
        SkyScaleSlider.ValueChanged += Mask_Changed;
        SkyBoundarySlider.ValueChanged += Mask_Changed;
        RemoveSkyMaskButton.Click += RemoveMedia_Click;
        BrowseGroundMaskButton.Click += BrowseGroundMask_Click;
        GroundFixedBox.Checked += Mask_Changed;
        GroundFixedBox.Unchecked += Mask_Changed;
        GroundScaleSlider.ValueChanged += Mask_Changed;
        GroundBoundarySlider.ValueChanged += Mask_Changed;
        RemoveGroundMaskButton.Click += RemoveMedia_Click;

        // The thumbnail toggle has its own handler, separate from the other sand-table settings
        // below; on Click, like the other boxes, so filling the panel doesn't open its file dialog.
        SandThumbnailBox.Click += SandThumbnail_Changed;
        BrowseSandTableButton.Click += BrowseSandTable_Click;
        RemoveSandTableButton.Click += RemoveMedia_Click;
        SandTargetBox.SelectionChanged += SandTarget_SelectionChanged;
        // Down, move and up on the canvas form one drag: the press starts it, moves update it
        // while the button is held, and the release ends it. If the pointer leaves the canvas
        // before release, the up event may not arrive unless the mouse is captured.
        SandEditor.MouseLeftButtonDown += SandEditor_MouseDown;
        SandEditor.MouseMove += SandEditor_MouseMove;
        SandEditor.MouseLeftButtonUp += SandEditor_MouseUp;
        // Selecting a spot in the list and deleting it use separate handlers; the delete acts on
        // the list's current selection.
        SandSpotsList.SelectionChanged += SandSpots_SelectionChanged;
        DeleteSandSpotButton.Click += DeleteSandSpot_Click;
        // Auto-open, scale, radar, heading and both offset boxes share SandTable_Changed. The
        // offset boxes use TextChanged, so each keystroke is applied.
        SandTableAutoOpenBox.Checked += SandTable_Changed;
        SandTableAutoOpenBox.Unchecked += SandTable_Changed;
        SandScaleSlider.ValueChanged += SandTable_Changed;
        SandRadarBox.Checked += SandTable_Changed;
        SandRadarBox.Unchecked += SandTable_Changed;
        SandHeadingSlider.ValueChanged += SandTable_Changed;
        SandLeftBox.TextChanged += SandTable_Changed;
        SandTopBox.TextChanged += SandTable_Changed;
        ResetSandTableButton.Click += ResetSandTable_Click;

        // Adding and deleting scenes use separate buttons; the list below handles selection and
        // reordering.
        AddSceneButton.Click += AddScene_Click;
        DeleteSceneButton.Click += DeleteScene_OnClick;
        SceneList.SelectionChanged += SceneListSelectionChanged;
        // Preview events tunnel, so the list sees the press and movement before its items handle
        // selection, which lets a drag start from an item.
        SceneList.PreviewMouseLeftButtonDown += SceneList_PreviewMouseLeftButtonDown;
        SceneList.PreviewMouseMove += SceneList_PreviewMouseMove;
        // DragOver and Drop are raised on the list only while its AllowDrop property is true;
        // together with the preview handlers they form drag-and-drop reordering of scenes.
        SceneList.DragOver += SceneList_DragOver;
        SceneList.Drop += SceneList_Drop;
    }
}
