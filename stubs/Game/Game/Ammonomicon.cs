// Stand-in for the game's inventory book: opening (with its short animation) and the equipment page that lists the pausing player's guns, items and synergies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class AmmonomiconController : MonoBehaviour
{
    public const float OpenDuration = 0.3f;
    private static AmmonomiconController m_instance;
    private float m_openingRemaining;

    public static AmmonomiconController Instance
    {
        get
        {
            if (m_instance == null)
            {
                GameObject go = new GameObject("AmmonomiconController");
                DontDestroyOnLoad(go);
                go.AddComponent<AmmonomiconController>();
            }
            return m_instance;
        }
    }

    public static bool HasInstance { get { return m_instance != null; } }

    public bool IsOpen { get; private set; }
    public bool IsOpening { get { return m_openingRemaining > 0f; } }
    public bool IsClosing { get; private set; }
    public AmmonomiconPageRenderer CurrentLeftPageRenderer { get; private set; }
    public AmmonomiconPageRenderer CurrentRightPageRenderer { get; private set; }

    private void Awake() { m_instance = this; }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>Opens the book on the equipment pages, or on the death page after a game over.</summary>
    public void OpenAmmonomicon(bool isDeath, bool isShortAnimation)
    {
        if (IsOpen || IsOpening) return;
        CurrentLeftPageRenderer = Page("LeftPage", AmmonomiconPageRenderer.PageType.EQUIPMENT_LEFT);
        CurrentRightPageRenderer = Page("RightPage", isDeath ? AmmonomiconPageRenderer.PageType.DEATH_RIGHT : AmmonomiconPageRenderer.PageType.EQUIPMENT_RIGHT);
        m_openingRemaining = isShortAnimation ? OpenDuration / 2f : OpenDuration;
        CurrentLeftPageRenderer.InitializeEquipmentPageLeft();
    }

    public void CloseAmmonomicon()
    {
        IsOpen = false;
        m_openingRemaining = 0f;
        if (CurrentLeftPageRenderer != null) Destroy(CurrentLeftPageRenderer.gameObject);
        if (CurrentRightPageRenderer != null) Destroy(CurrentRightPageRenderer.gameObject);
        CurrentLeftPageRenderer = CurrentRightPageRenderer = null;
    }

    private AmmonomiconPageRenderer Page(string name, AmmonomiconPageRenderer.PageType type)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        AmmonomiconPageRenderer page = go.AddComponent<AmmonomiconPageRenderer>();
        page.pageType = type;
        return page;
    }

    private void Update()
    {
        if (m_openingRemaining <= 0f) return;
        m_openingRemaining -= Time.unscaledDeltaTime;
        if (m_openingRemaining <= 0f) { m_openingRemaining = 0f; IsOpen = true; }
    }

    private void OnGUI()
    {
        if ((!IsOpen && !IsOpening) || CurrentLeftPageRenderer == null) return;
        GUI.Label(new Rect(12, 40, 600, 20), "Book: " + string.Join(", ", CurrentLeftPageRenderer.Entries.ToArray()));
    }
}

public class AmmonomiconPageRenderer : MonoBehaviour
{
    public enum PageType { NONE, EQUIPMENT_LEFT, EQUIPMENT_RIGHT, GUNS_LEFT, GUNS_RIGHT, ITEMS_LEFT, ITEMS_RIGHT, ENEMIES_LEFT, ENEMIES_RIGHT, DEATH_LEFT, DEATH_RIGHT }

    public PageType pageType;
    /// <summary>What the page shows, one entry per gun, item and synergy.</summary>
    public readonly List<string> Entries = new List<string>();

    /// <summary>Fills the page from the player who paused (the second player when it did).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeEquipmentPageLeft()
    {
        GameManager manager = GameManager.Instance;
        PlayerController player = manager.LastPausingPlayerID == 1 && manager.SecondaryPlayer != null ? manager.SecondaryPlayer : manager.PrimaryPlayer;
        Entries.Clear();
        if (player == null) return;
        if (player.inventory != null)
            foreach (Gun gun in player.inventory.AllGuns)
                if (gun != null) Entries.Add("gun " + gun.EncounterNameOrDisplayName);
        foreach (PlayerItem item in player.activeItems)
            if (item != null) Entries.Add("item " + item.EncounterNameOrDisplayName);
        foreach (PassiveItem item in player.passiveItems)
            if (item != null) Entries.Add("passive " + item.EncounterNameOrDisplayName);
        AdvancedSynergyEntry[] synergies = manager.SynergyManager.synergies;
        foreach (int synergy in player.ActiveExtraSynergies)
            if (synergy >= 0 && synergy < synergies.Length) Entries.Add("synergy " + synergies[synergy].NameKey);
    }
}
