// Stand-in for the tile-map runtime and sprite-animation namespaces: the plugins import them, and a namespace exists for an import only with a type in it.
namespace tk2dRuntime.TileMap {
    /// <summary>Tile-map build settings; nothing builds tile maps here.</summary>
    public static class BuilderUtil { }
}

namespace SpriteAnim {
    /// <summary>Sprite-animation clip playback; no clip plays here.</summary>
    public static class SpriteAnimation { }
}
