/*
 * Draws a LAN guest's HUD with immediate-mode GUI from a WorldSnapshot, instead of through native
 * widgets. Hearts, armor, blanks, coins, keys and the two equipment frames reuse atlas regions
 * read from the native GameUIRoot. Gun and item pictures are cropped from pickup sprites into
 * private textures. Draw runs only on Repaint: it calls Bind, which re-reads the atlas only when
 * the root instance changes, creates the text styles once, then draws under a scaled GUI matrix.
 * Textures made by Equipment are held in a list until the cache fills or Dispose destroys them.
 */
using UnityEngine;

namespace GungeonTogether.Lan;

// LAN guests already own the native GameUIRoot instance; it is simply hidden while
// the mirrored state is the game. Rebind to the nine already-owned native
// widgets rather than instantiating a second interface or reproducing gun/item art.
public sealed class ClientHud : System.IDisposable
{
    /// <summary>
    /// Pairs a texture with a normalized UV rect, whose default is the whole texture. Width and
    /// Height fix the aspect ratio that Picture keeps. Equipment icons leave Uv at the default
    /// because their texture is already cropped.
    /// </summary>
    private sealed class Icon
    {
        public UnityEngine.Texture Texture;
        public UnityEngine.Rect Uv=new UnityEngine.Rect(0,0,1,1);
        public float Width;
        public float Height;
    }

    private GameUIRoot root;
    private Icon full;
    private Icon half;
    private Icon empty;
    private Icon armor;
    private Icon blank;
    private Icon coin;
    private Icon key;
    private Icon gunFrame;
    private Icon itemFrame;
    /// <summary>
    /// Maps a pickup id to its built icon, so each sprite is rendered only once. The textures
    /// behind these entries are listed in owned.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int,Icon> equipment=
        new System.Collections.Generic.Dictionary<int,Icon>();
    /// <summary>
    /// Holds every Texture2D that Equipment creates, so they can be destroyed when the cache is
    /// cleared or on Dispose.
    /// </summary>
    private readonly System.Collections.Generic.List<UnityEngine.Texture2D> owned=
        new System.Collections.Generic.List<UnityEngine.Texture2D>();
    private UnityEngine.GUIStyle label;
    private UnityEngine.GUIStyle small;

    /// <summary>
    /// DrawnFrames counts only repaint passes that reached the end of the drawing block.
    /// NativeIcons is how many of the nine atlas icons the last Bind resolved.
    /// </summary>
    public int DrawnFrames{get;private set;}
    public int NativeIcons{get;private set;}
    public int GunId{get;private set;}
    public int ItemId{get;private set;}

    /// <summary>
    /// Looks up the given sprite name, or the sprite's own SpriteName when none is given. It
    /// returns null for a missing sprite, atlas or entry, and for deleted or rotated entries.
    /// Picture silently skips a null icon, so an unresolved widget is just not drawn.
    /// </summary>
    private static Icon Atlas(dfSprite sprite,string name=null)
    {
        if(sprite==null||sprite.Atlas==null)return null;
        var item=sprite.Atlas[name??sprite.SpriteName];
        if(item==null||item.deleted||item.rotated)return null;
        return new Icon{Texture=sprite.Atlas.Texture,Uv=item.region,
            Width=item.sizeInPixels.x,Height=item.sizeInPixels.y};
    }

    private void Bind()
    {
        // Rebinds only when GameUIRoot.Instance has changed. While the instance is null this check
        // re-runs on every call, and the icons from the earlier root are kept.
        if(root!=null&&root==GameUIRoot.Instance)return;
        root=GameUIRoot.Instance;
        if(root==null)return;
        // Index 0 of each controller array is used, so every icon comes from the first player's
        // widgets.
        var hearts=root.heartControllers[0];
        full=Atlas(hearts.heartSpritePrefab,hearts.fullHeartSpriteName);
        half=Atlas(hearts.heartSpritePrefab,hearts.halfHeartSpriteName);
        empty=Atlas(hearts.heartSpritePrefab,hearts.emptyHeartSpriteName);
        armor=Atlas(hearts.armorSpritePrefab);
        blank=Atlas(root.blankControllers[0].blankSpritePrefab);
        coin=Atlas(root.p_playerCoinLabel.Parent.GetComponentInChildren<dfSprite>());
        key=Atlas(root.p_playerKeyLabel.Parent.GetComponentInChildren<dfSprite>());
        gunFrame=Atlas(root.ammoControllers[0].GunBoxSprite);
        itemFrame=Atlas(root.itemControllers[0].ItemBoxSprite);
        NativeIcons=0;
        foreach(var icon in new[]{full,half,empty,armor,blank,coin,key,gunFrame,itemFrame})
            if(icon!=null)NativeIcons++;
    }

    // The guest has the original PickupObject resources. Build a tightly cropped
    // private copy of that native sprite so guns/items never mix with the mod atlas.
    private Icon Equipment(int id)
    {
        // A negative id means nothing is equipped. The null result makes Picture draw nothing.
        if(id<0)return null;
        Icon cached;
        if(equipment.TryGetValue(id,out cached))return cached;
        // When the cache reaches 64 ids, all cached textures are destroyed and both collections
        // emptied before building the new entry. Draw fetches icons anew every frame, so dropped
        // entries are rebuilt on demand.
        if(equipment.Count>=64)
        {
            foreach(var stale in owned)UnityEngine.Object.Destroy(stale);
            owned.Clear();
            equipment.Clear();
        }
        var pickup=PickupObjectDatabase.GetById(id);
        if(pickup==null||pickup.sprite==null)return null;
        var definition=pickup.sprite.GetCurrentSpriteDef();
        if(definition==null||definition.uvs==null||definition.uvs.Length!=4||definition.material==null)return null;
        var source=definition.material.mainTexture;
        if(source==null)return null;
        // Output size is the sprite's local extent times 16, clamped to 1..256 pixels. For
        // example, a quad 1.5 units wide gives 24 px.
        int width=Mathf.Clamp(UnityEngine.Mathf.RoundToInt(
            UnityEngine.Mathf.Abs(definition.position3.x-definition.position0.x)*16f),1,256);
        int height=Mathf.Clamp(UnityEngine.Mathf.RoundToInt(
            UnityEngine.Mathf.Abs(definition.position3.y-definition.position0.y)*16f),1,256);
        var uv=definition.uvs;
        // Finds the bounding box of the four UV corners. It starts inverted so that the first
        // corner sets it.
        float minU=1,minV=1,maxU=0,maxV=0;
        foreach(var point in uv)
        {
            minU=UnityEngine.Mathf.Min(minU,point.x);
            minV=UnityEngine.Mathf.Min(minV,point.y);
            maxU=UnityEngine.Mathf.Max(maxU,point.x);
            maxV=UnityEngine.Mathf.Max(maxV,point.y);
        }
        // Converts the box to source texels. For example, a UV span of 0.05 on a 512-wide texture
        // gives 25.6, which rounds to 26 px.
        int cropWidth=Mathf.Clamp(UnityEngine.Mathf.RoundToInt((maxU-minU)*source.width),1,256);
        int cropHeight=Mathf.Clamp(UnityEngine.Mathf.RoundToInt((maxV-minV)*source.height),1,256);
        var renderTexture=UnityEngine.RenderTexture.GetTemporary(cropWidth,cropHeight,0,
            UnityEngine.RenderTextureFormat.ARGB32);
        // ReadPixels reads from the active RenderTexture, so the previous target is saved here and
        // restored in finally.
        var previousTarget=UnityEngine.RenderTexture.active;
        UnityEngine.Texture2D texture=null,cropped=null;
        try
        {
            // With scale set to the UV span and offset set to its minimum, Blit copies only the
            // sprite's box into the temporary target.
            UnityEngine.Graphics.Blit(source,renderTexture,
                new UnityEngine.Vector2(maxU-minU,maxV-minV),new UnityEngine.Vector2(minU,minV));
            UnityEngine.RenderTexture.active=renderTexture;
            cropped=new UnityEngine.Texture2D(cropWidth,cropHeight,UnityEngine.TextureFormat.ARGB32,false);
            cropped.ReadPixels(new UnityEngine.Rect(0,0,cropWidth,cropHeight),0,0);
            cropped.Apply();
            var croppedPixels=cropped.GetPixels32();
            var pixels=new UnityEngine.Color32[width*height];
            // Each output pixel centre is mapped back to UV space starting from uv[0], stepping
            // along uv[1]-uv[0] per column and uv[2]-uv[0] per row. This follows whatever
            // orientation the sprite definition's corners have. The result is then converted to
            // crop coordinates and clamped. The .000001 floor prevents division by zero for a
            // degenerate box.
            for(int row=0;row<height;row++)for(int col=0;col<width;col++)
            {
                var sample=uv[0]+(uv[1]-uv[0])*((col+.5f)/width)+(uv[2]-uv[0])*((row+.5f)/height);
                int px=Mathf.Clamp(UnityEngine.Mathf.FloorToInt(
                    (sample.x-minU)/UnityEngine.Mathf.Max(.000001f,maxU-minU)*cropWidth),
                    0,cropWidth-1);
                int py=Mathf.Clamp(UnityEngine.Mathf.FloorToInt(
                    (sample.y-minV)/UnityEngine.Mathf.Max(.000001f,maxV-minV)*cropHeight),
                    0,cropHeight-1);
                pixels[row*width+col]=croppedPixels[py*cropWidth+px];
            }
            texture=new UnityEngine.Texture2D(width,height,UnityEngine.TextureFormat.ARGB32,false);
            texture.SetPixels32(pixels);
            texture.Apply();
            // Point filtering keeps pixel art sharp when Picture scales it up.
            texture.filterMode=FilterMode.Point;
            owned.Add(texture);
        }
        finally
        {
            // This runs even when a step throws, so the render target is restored and the
            // temporary is released. The intermediate crop is destroyed, while the final texture
            // stays listed in owned.
            UnityEngine.RenderTexture.active=previousTarget;
            UnityEngine.RenderTexture.ReleaseTemporary(renderTexture);
            if(cropped!=null)UnityEngine.Object.Destroy(cropped);
        }
        var icon=new Icon{Texture=texture,Width=width,Height=height};
        equipment[id]=icon;
        return icon;
    }

    /// <summary>
    /// Fits the icon inside rect while keeping its aspect ratio, and centres it. For example, a
    /// 16×8 icon in a 35×25 rect gets scale min(2.19, 3.13) = 2.19, so it is drawn at 35×17.5 with
    /// 3.75 px above and below.
    /// </summary>
    private static void Picture(Icon icon,UnityEngine.Rect rect)
    {
        if(icon==null||icon.Texture==null)return;
        float scale=UnityEngine.Mathf.Min(rect.width/icon.Width,rect.height/icon.Height);
        float width=icon.Width*scale,height=icon.Height*scale;
        var target=new UnityEngine.Rect(rect.center.x-width/2,rect.center.y-height/2,width,height);
        UnityEngine.GUI.DrawTextureWithTexCoords(target,icon.Texture,icon.Uv,true);
    }

    /// <summary>
    /// Draws a black copy one pixel down and right as a shadow, then white text on top, and
    /// restores GUI.color. The styles are created in Draw before any call reaches here.
    /// </summary>
    private void Text(UnityEngine.Rect rect,string text,bool tiny=false)
    {
        var style=tiny?small:label;
        var previousColour=UnityEngine.GUI.color;
        UnityEngine.GUI.color=UnityEngine.Color.black;
        UnityEngine.GUI.Label(new UnityEngine.Rect(rect.x+1,rect.y+1,rect.width,rect.height),text,style);
        UnityEngine.GUI.color=UnityEngine.Color.white;
        UnityEngine.GUI.Label(rect,text,style);
        UnityEngine.GUI.color=previousColour;
    }

    /// <summary>
    /// Fills the whole rect black as a frame, then draws the fill inset by one pixel with its width
    /// scaled by the clamped percent. For example, a 58-wide bar at 0.5 gets a 28 px fill.
    /// </summary>
    private static void Bar(UnityEngine.Rect rect,float percent,UnityEngine.Color color)
    {
        var previous=UnityEngine.GUI.color;
        UnityEngine.GUI.color=UnityEngine.Color.black;
        UnityEngine.GUI.DrawTexture(rect,UnityEngine.Texture2D.whiteTexture);
        UnityEngine.GUI.color=color;
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.x+1,rect.y+1,
            (rect.width-2)*Mathf.Clamp01(percent),rect.height-2),UnityEngine.Texture2D.whiteTexture);
        UnityEngine.GUI.color=previous;
    }

    // OnGUI coordinates are scaled to a 480×270 reference. Adding another autonomous
    // GameUI/dfControl root would either be culled or could not be taken over by a
    // client.  Draw directly in the game's own coordinate contract instead.
    public void Draw(WorldSnapshot state)
    {
        // Layout and input events return here, so the drawing work and the DrawnFrames count
        // happen once per repaint.
        if(UnityEngine.Event.current.type!=EventType.Repaint)return;
        Bind();
        if(label==null)
        {
            label=new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
            label.fontSize=10;label.fontStyle=UnityEngine.FontStyle.Bold;
            label.wordWrap=false;label.richText=false;label.padding=new UnityEngine.RectOffset();
            label.normal.textColor=UnityEngine.Color.white;
            small=new UnityEngine.GUIStyle(label);small.fontSize=8;small.fontStyle=UnityEngine.FontStyle.Normal;
        }
        var previousMatrix=UnityEngine.GUI.matrix;
        var previousColour=UnityEngine.GUI.color;
        int previousDepth=UnityEngine.GUI.depth;
        // The uniform scale fits 480×270 into the screen. The virtual size keeps the screen's
        // aspect ratio: 1920×1080 gives scale 4 and 480×270, while 800×600 gives scale 1.67 and
        // 480×360. Bottom and right anchors therefore use height and width, not 270 and 480.
        float scale=Mathf.Min(UnityEngine.Screen.width/480f,UnityEngine.Screen.height/270f);
        float width=Screen.width/scale,height=Screen.height/scale;
        UnityEngine.GUI.matrix=UnityEngine.Matrix4x4.TRS(
            UnityEngine.Vector3.zero,UnityEngine.Quaternion.identity,new UnityEngine.Vector3(scale,scale,1));
        UnityEngine.GUI.color=UnityEngine.Color.white;
        UnityEngine.GUI.depth=-200;
        try
        {
            // Caps the icons at 24 hearts (three rows of eight) and 16 armor. For example, Health
            // 2.5 draws full, full, half, then empty hearts.
            int maxHearts=Mathf.Min(24,Mathf.CeilToInt(state.MaxHealth));
            int maxArmor=Mathf.Min(16,Mathf.CeilToInt(state.Armor));
            for(int i=0;i<maxHearts;i++)
                Picture(state.Health>=i+1?full:(state.Health>=i+.5f?half:empty),
                    new UnityEngine.Rect(7+i%8*13,6+i/8*12,12,11));
            // Integer ceiling of the number of heart rows, with at least one. The armor rows then
            // start below the heart area even when no hearts are drawn.
            int heartRows=Mathf.Max(1,(maxHearts+7)/8);
            for(int i=0;i<maxArmor;i++)
                Picture(armor,new UnityEngine.Rect(7+i%8*12,6+heartRows*12+i/8*12,11,11));
            float y=9+heartRows*12+((maxArmor+7)/8*12);
            // When the caps hide part of health or armor, the exact figures are printed as text
            // instead.
            if(state.MaxHealth>24f||state.Armor>16f)
            {
                Text(new UnityEngine.Rect(8,y,155,13),"HP "+state.Health.ToString("0.#")+" / "+
                    state.MaxHealth.ToString("0.#")+"   Armor "+state.Armor.ToString("0"),true);
                y+=12;
            }
            for(int i=0;i<Mathf.Min(8,state.Blanks);i++)
                Picture(blank,new UnityEngine.Rect(8+i*10,y,9,9));
            // More than eight blanks are shown as eight icons plus a count.
            if(state.Blanks>8)Text(new UnityEngine.Rect(92,y-1,60,13),"×"+state.Blanks,true);
            y+=13;
            Picture(coin,new UnityEngine.Rect(8,y,9,11));
            Text(new UnityEngine.Rect(21,y-1,70,15),state.Currency.ToString());
            Picture(key,new UnityEngine.Rect(69,y,11,11));
            Text(new UnityEngine.Rect(84,y-1,65,15),state.InfiniteKeys?"∞":state.Keys.ToString());
            // The gun frame is anchored to the bottom-left corner, and the picture inside it is
            // inset by fixed offsets.
            var gun=new UnityEngine.Rect(7,height-51,48,43);
            Picture(gunFrame,gun);
            Picture(Equipment(state.GunId),new UnityEngine.Rect(gun.x+6,gun.y+8,35,25));
            GunId=state.GunId;ItemId=state.ItemId;
            Text(new UnityEngine.Rect(8,height-65,140,15),state.InfiniteAmmo?"∞":state.Ammo.ToString());
            Text(new UnityEngine.Rect(60,height-24,170,16),
                state.Reloading?"RELOADING":state.ClipAmmo+" / "+state.ClipCapacity);
            // A zero clip capacity gives an empty bar instead of dividing by zero.
            Bar(new UnityEngine.Rect(59,height-11,58,3),
                state.ClipCapacity>0?state.ClipAmmo/(float)state.ClipCapacity:0,
                new UnityEngine.Color(.95f,.75f,.24f));
            if(state.ItemId>=0)
            {
                var item=new UnityEngine.Rect(width-47,height-49,39,40);
                Picture(itemFrame,item);
                Picture(Equipment(state.ItemId),new UnityEngine.Rect(item.x+6,item.y+5,27,26));
                // The bar is full when the item is ready or active; otherwise it fills by 1 minus
                // the cooldown, so a cooldown of 0.25 shows 75%. It is cyan only when the item is
                // ready.
                Bar(new UnityEngine.Rect(item.x+3,height-13,33,4),
                    state.ActiveItemReady||state.ActiveItemActive?1:1-state.ActiveItemCooldown,
                    state.ActiveItemReady?UnityEngine.Color.cyan:new UnityEngine.Color(.65f,.65f,.65f));
                if(state.ActiveItemActive)Text(new UnityEngine.Rect(item.x-4,item.y-12,65,14),"ACTIVE",true);
            }
            Text(new UnityEngine.Rect(width-110,6,105,12),"Ctrl+P · co-op menu",true);
            // Only one status is shown, by priority: run ended, then ghost, then downed, then
            // paused. An empty string draws nothing.
            string message=state.GameOver?"RUN ENDED":state.IsGhost?"GHOST · AWAITING REVIVAL":
                (state.IsDead?"DOWNED":(state.Paused?"PAUSED BY HOST":""));
            if(message.Length>0)Text(new UnityEngine.Rect(width/2-85,8,240,20),message);
            DrawnFrames++;
        }
        finally
        {
            // Restores the caller's matrix, colour and depth even if drawing threw, so other OnGUI
            // code is not drawn scaled.
            UnityEngine.GUI.matrix=previousMatrix;
            UnityEngine.GUI.color=previousColour;
            UnityEngine.GUI.depth=previousDepth;
        }
    }

    /// <summary>
    /// Destroys every owned texture and clears root, so the next Draw binds again from scratch.
    /// </summary>
    public void Dispose()
    {
        foreach(var texture in owned)if(texture!=null)UnityEngine.Object.Destroy(texture);
        owned.Clear();equipment.Clear();root=null;
    }
}
