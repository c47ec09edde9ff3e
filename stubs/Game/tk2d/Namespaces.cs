// Stand-in for the tile-map runtime namespace: a plugin imports it, and a namespace exists for an import only with a type in it.
namespace tk2dRuntime.TileMap {
    /// <summary>Tile-map build settings; nothing builds tile maps here.</summary>
    public static class BuilderUtil { }
}
