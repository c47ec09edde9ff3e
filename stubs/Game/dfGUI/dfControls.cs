// Stand-in for the GUI toolkit's controls: visibility, opacity, pixel size and bounds of widgets under a GUI manager, plus sprite atlases.
using System.Collections.Generic;
using UnityEngine;

public class dfControl : MonoBehaviour {
    private bool isVisible = true;
    private float opacity = 1f;
    /// <summary>Size in screen pixels.</summary>
    public Vector2 Size = new Vector2(16f, 16f);

    /// <summary>Hiding a control hides what it draws; a control counts as visible only while every control above it is.</summary>
    public bool IsVisible {
        get { dfControl parent = Parent; return isVisible && (parent == null || parent.IsVisible); }
        set { isVisible = value; }
    }

    public float Opacity { get { return opacity; } set { opacity = Mathf.Clamp01(value); } }

    public dfControl Parent {
        get { Transform above = transform.parent; return above == null ? null : above.GetComponentInParent<dfControl>(); }
    }

    public dfGUIManager GetManager() { return GetComponentInParent<dfGUIManager>(); }

    /// <summary>World-space bounds: the pixel size converted with the manager's pixels-to-units, centred on the control.</summary>
    public Bounds GetBounds() {
        dfGUIManager manager = GetManager();
        float unitsPerPixel = manager != null ? manager.PixelsToUnits() : 1f / 16f;
        return new Bounds(transform.position, new Vector3(Size.x * unitsPerPixel, Size.y * unitsPerPixel, 0f));
    }
}

public class dfPanel : dfControl { }

public class dfSprite : dfControl {
    public dfAtlas Atlas;
    public string SpriteName;
}

public class dfLabel : dfControl {
    public string Text = "";
    public bool ProcessMarkup;
    public bool ColorizeSymbols;
}

public class dfAtlas : MonoBehaviour {
    public class ItemInfo {
        public string name;
        public Rect region;
        public Vector2 sizeInPixels;
        public bool deleted;
        public bool rotated;
    }

    public Texture2D Texture;
    public List<ItemInfo> items = new List<ItemInfo>();

    public ItemInfo this[string name] {
        get { foreach (ItemInfo item in items) if (item.name == name) return item; return null; }
    }
}

public class dfGUIManager : MonoBehaviour {
    /// <summary>Height of the virtual screen the controls are laid out on, in pixels.</summary>
    public int FixedHeight = 540;
    public Camera RenderCamera;
    public Vector2 RenderResolution { get; private set; }

    public float PixelsToUnits() { return 2f / FixedHeight; }

    /// <summary>Every manager takes the current screen size as its render resolution.</summary>
    public static void ForceResolutionUpdates() {
        foreach (dfGUIManager manager in FindObjectsOfType<dfGUIManager>()) manager.RenderResolution = new Vector2(Screen.width, Screen.height);
    }
}
