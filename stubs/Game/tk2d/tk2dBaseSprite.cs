// Stand-in for tk2d sprites: a component drawing one definition of a collection, with colour, scale/flip, depth and tilt state, and renderer bounds from the definition.
using System.Runtime.CompilerServices;
using UnityEngine;

public abstract class tk2dBaseSprite : MonoBehaviour {
    public enum Anchor { LowerLeft, LowerCenter, LowerRight, MiddleLeft, MiddleCenter, MiddleRight, UpperLeft, UpperCenter, UpperRight }
    public enum PerpendicularState { UNDEFINED, PERPENDICULAR, FLAT }

    private tk2dSpriteCollectionData collection;
    private int _spriteId = -1;
    private Color _color = Color.white;
    private Vector3 _scale = Vector3.one;
    private Renderer spriteRenderer;

    public int SortingOrder;
    public float HeightOffGround;
    public bool ShouldDoTilt;
    public PerpendicularState CachedPerpState = PerpendicularState.UNDEFINED;
    public bool IsBraveOutlineSprite;
    public bool IsOutlineSprite;
    public bool usesOverrideMaterial;
    public bool automaticallyManagesDepth = true;
    public bool IsZDepthDirty;
    /// <summary>Counts mesh rebuilds, so a caller can see that a change was applied.</summary>
    public int BuildCount { get; private set; }

    public tk2dSpriteCollectionData Collection { get { return collection; } set { collection = value; ForceBuild(); } }
    public int spriteId { get { return _spriteId; } set { if (_spriteId != value) { _spriteId = value; ForceBuild(); } } }
    public Color color { get { return _color; } set { _color = value; } }
    public Vector3 scale { get { return _scale; } set { if (_scale != value) { _scale = value; ForceBuild(); } } }
    public bool FlipX { get { return _scale.x < 0; } set { if (FlipX != value) scale = new Vector3(-_scale.x, _scale.y, _scale.z); } }
    public bool FlipY { get { return _scale.y < 0; } set { if (FlipY != value) scale = new Vector3(_scale.x, -_scale.y, _scale.z); } }
    public bool IsPerpendicular {
        get { return CachedPerpState != PerpendicularState.FLAT; }
        set { CachedPerpState = value ? PerpendicularState.PERPENDICULAR : PerpendicularState.FLAT; }
    }

    public tk2dSpriteDefinition CurrentSprite {
        get { return collection != null && collection.IsValidSpriteId(_spriteId) ? collection.spriteDefinitions[_spriteId] : null; }
    }

    public tk2dSpriteDefinition GetCurrentSpriteDef() { return CurrentSprite; }

    public Renderer Renderer { get { return spriteRenderer; } }
    public Renderer renderer { get { return spriteRenderer; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() {
        spriteRenderer = GetComponent<Renderer>();
        if (spriteRenderer == null) spriteRenderer = gameObject.AddComponent<MeshRenderer>();
        if (collection != null) ForceBuild();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() {
        spriteRenderer = null;
    }

    public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId) {
        collection = newCollection;
        _spriteId = newSpriteId;
        ForceBuild();
    }

    public void SetSprite(int newSpriteId) { SetSprite(collection, newSpriteId); }

    public bool SetSprite(string spriteName) {
        int id = collection == null ? -1 : collection.GetSpriteIdByName(spriteName);
        if (id >= 0) SetSprite(collection, id);
        return id >= 0;
    }

    /// <summary>The definition's local bounds, scaled (a flipped axis keeps its size).</summary>
    public virtual Bounds GetBounds() {
        tk2dSpriteDefinition definition = CurrentSprite;
        if (definition == null) return new Bounds(Vector3.zero, Vector3.zero);
        Vector3 center = Vector3.Scale(definition.boundsDataCenter, _scale);
        Vector3 size = Vector3.Scale(definition.boundsDataExtents * 2f, new Vector3(Mathf.Abs(_scale.x), Mathf.Abs(_scale.y), Mathf.Abs(_scale.z)));
        return new Bounds(center, size);
    }

    /// <summary>The world-space centre of the drawn sprite.</summary>
    public Vector2 WorldCenter {
        get {
            Bounds local = GetBounds();
            Vector3 world = transform.position + Vector3.Scale(local.center, transform.lossyScale);
            return new Vector2(world.x, world.y);
        }
    }

    /// <summary>Rebuilds the sprite: material from the definition (unless overridden), bounds onto the renderer, depth.</summary>
    public void ForceBuild() {
        BuildCount++;
        ForceUpdateMaterial();
        ApplyRendererBounds();
        if (automaticallyManagesDepth) IsZDepthDirty = true;
    }

    /// <summary>Rotation changes move only the bounds.</summary>
    public void ForceRotationRebuild() { ApplyRendererBounds(); }

    public void ForceUpdateMaterial() {
        if (spriteRenderer == null || usesOverrideMaterial) return;
        tk2dSpriteDefinition definition = CurrentSprite;
        if (definition != null && definition.materialInst != null) spriteRenderer.sharedMaterial = definition.materialInst;
    }

    private void ApplyRendererBounds() {
        if (spriteRenderer == null) return;
        Bounds local = GetBounds();
        Vector3 lossy = transform.lossyScale;
        Vector3 center = transform.position + transform.rotation * Vector3.Scale(local.center, lossy);
        Vector3 size = Vector3.Scale(local.size, new Vector3(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
        spriteRenderer.bounds = new Bounds(center, size);
    }

    /// <summary>Depth follows the floor position: z is y minus the height off the ground.</summary>
    public void UpdateZDepth() {
        Vector3 position = transform.position;
        transform.position = new Vector3(position.x, position.y, position.y - HeightOffGround);
        IsZDepthDirty = false;
        ApplyRendererBounds();
    }

    /// <summary>Moves the sprite so that the given anchor point of its bounds sits on <paramref name="position"/>.</summary>
    public void PlaceAtPositionByAnchor(Vector3 position, Anchor anchor) {
        Bounds local = GetBounds();
        Vector3 lossy = transform.lossyScale;
        Vector3 min = Vector3.Scale(local.min, lossy), size = Vector3.Scale(local.size, lossy);
        int column = (int)anchor % 3, row = (int)anchor / 3;
        Vector3 offset = min + new Vector3(size.x * column / 2f, size.y * row / 2f, 0f);
        transform.position = position - offset;
        ApplyRendererBounds();
    }

    private void LateUpdate() {
        if (automaticallyManagesDepth && IsZDepthDirty) UpdateZDepth();
        else ApplyRendererBounds();
    }
}

public class tk2dSprite : tk2dBaseSprite {
    /// <summary>Adds a sprite drawing <paramref name="spriteId"/> of the collection to the object.</summary>
    public static tk2dSprite AddComponent(GameObject target, tk2dSpriteCollectionData collection, int spriteId) {
        tk2dSprite sprite = target.AddComponent<tk2dSprite>();
        sprite.SetSprite(collection, spriteId);
        return sprite;
    }
}

/// <summary>A sprite repeated over <see cref="dimensions"/> pixels (16 to a unit) from its anchor.</summary>
public class tk2dTiledSprite : tk2dBaseSprite {
    public Vector2 dimensions = new Vector2(16f, 16f);
    public Anchor anchor = Anchor.LowerLeft;
    public override Bounds GetBounds() { return AnchoredBounds(dimensions, anchor, scale); }

    internal static Bounds AnchoredBounds(Vector2 pixels, Anchor anchor, Vector3 scale) {
        Vector3 size = new Vector3(pixels.x / 16f * Mathf.Abs(scale.x), pixels.y / 16f * Mathf.Abs(scale.y), 0f);
        int column = (int)anchor % 3, row = (int)anchor / 3;
        Vector3 min = new Vector3(-size.x * column / 2f, -size.y * row / 2f, 0f);
        return new Bounds(min + size / 2f, size);
    }
}

/// <summary>A nine-sliced sprite stretched to <see cref="dimensions"/> pixels (16 to a unit) from its anchor.</summary>
public class tk2dSlicedSprite : tk2dBaseSprite {
    public Vector2 dimensions = new Vector2(16f, 16f);
    public Anchor anchor = Anchor.LowerLeft;
    public override Bounds GetBounds() { return tk2dTiledSprite.AnchoredBounds(dimensions, anchor, scale); }
}

/// <summary>A sprite drawn only between the clip corners, given as 0..1 fractions.</summary>
public class tk2dClippedSprite : tk2dBaseSprite {
    public Vector2 clipBottomLeft = Vector2.zero;
    public Vector2 clipTopRight = Vector2.one;
}
