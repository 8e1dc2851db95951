namespace PanotourStudio;

// Arguments of the preview page's editors, passed to it as JSON.
public sealed record IdNamePair<TId, TName>(TId Id, TName Name);

public sealed record SceneItemRef<TScene, TItem>(TScene SceneId, TItem Id);

public sealed record ProjectRef<TScene, TName>(TScene SceneId, TName Name);

public sealed record PictureRef<TScene, TName, TPicture>(TScene SceneId, TName Name, TPicture Picture);

public sealed record SceneGraphPayload<TScene, TItem, TScenes, TElements>(TScene SceneId, TItem Id, TScenes Scenes, TElements Elements);
