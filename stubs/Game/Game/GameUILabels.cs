// Stand-in for the game's world labels and boss bars: text labels that follow a world object (prices, names) and the boss health bars.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DefaultLabelController : MonoBehaviour
{
    public dfLabel label;
    public dfPanel panel;
    public Transform targetObject;
    public Vector3 offset;

    /// <summary>Follows the target; shown while the target is alive and active.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (panel == null) return;
        bool alive = targetObject != null && targetObject.gameObject.activeInHierarchy;
        panel.IsVisible = alive;
        if (alive) transform.position = targetObject.position + offset;
    }
}

public class GameUIBossHealthController : MonoBehaviour
{
    public dfLabel bossNameLabel;
    private List<float> m_cachedPercentHealths = new List<float>();
    private readonly List<HealthHaver> m_bosses = new List<HealthHaver>();

    public bool IsActive { get; private set; }
    public float DisplayedHealth { get { float sum = 0f; foreach (float part in m_cachedPercentHealths) sum += part; return sum; } }

    private void Awake()
    {
        GameObject name = new GameObject("BossName");
        name.transform.SetParent(transform, false);
        bossNameLabel = name.AddComponent<dfLabel>();
    }

    /// <summary>Shows the bar for a boss.</summary>
    public void RegisterBossHealthHaver(HealthHaver boss, string bossName)
    {
        if (boss == null || m_bosses.Contains(boss)) return;
        m_bosses.Add(boss);
        bossNameLabel.Text = bossName ?? "";
        IsActive = true;
    }

    /// <summary>Shows the bar at a health fraction with a name, without a boss behind it.</summary>
    public void ForceUpdateBossHealth(float currentBossHealth, float maxBossHealth, string bossName = "")
    {
        IsActive = true;
        bossNameLabel.Text = bossName ?? "";
        m_cachedPercentHealths.Clear();
        m_cachedPercentHealths.Add(maxBossHealth <= 0f ? 0f : Mathf.Clamp01(currentBossHealth / maxBossHealth));
    }

    public void DisableBossHealth()
    {
        IsActive = false;
        m_bosses.Clear();
        m_cachedPercentHealths.Clear();
    }

    /// <summary>Each boss's share of the bar from its health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_bosses.Count == 0) return;
        m_bosses.RemoveAll(b => b == null);
        m_cachedPercentHealths.Clear();
        foreach (HealthHaver boss in m_bosses)
            m_cachedPercentHealths.Add(boss.GetMaxHealth() <= 0f ? 0f : boss.GetCurrentHealth() / boss.GetMaxHealth() / m_bosses.Count);
        if (m_bosses.Count == 0) DisableBossHealth();
    }

    public string Describe() { return "Boss " + bossNameLabel.Text + " " + Mathf.RoundToInt(DisplayedHealth * 100f) + "%"; }
}

/// <summary>The title screen shown over the foyer until New Game is chosen.</summary>
public class MainMenuFoyerController : MonoBehaviour
{
    public dfControl NewGameButton;

    private void Awake()
    {
        GameObject button = new GameObject("NewGameButton");
        button.transform.SetParent(transform, false);
        NewGameButton = button.AddComponent<dfPanel>();
    }

    /// <summary>New Game: the title goes away and the game starts in the foyer.</summary>
    private void OnNewGameSelected(dfControl control, object mouseEvent)
    {
        Foyer.DoMainMenu = false;
        Destroy(gameObject);
    }

    private void OnGUI()
    {
        if (GUI.Button(new Rect(Screen.width / 2 - 120, Screen.height / 2, 240, 40), "NEW GAME")) OnNewGameSelected(NewGameButton, null);
    }
}

/// <summary>A condition a floor feature waits for.</summary>
public class DungeonPrerequisite
{
    public GungeonFlags requiredFlag;
    public bool requireFlag = true;

    public bool CheckConditionsFulfilled()
    {
        if (requiredFlag == GungeonFlags.NONE) return true;
        return GameStatsManager.Instance.GetFlag(requiredFlag) == requireFlag;
    }
}

/// <summary>A feature a floor may add, when its prerequisites are met.</summary>
public class ProceduralFlowModifierData
{
    public string annotation;
    public DungeonPrerequisite[] prerequisites = new DungeonPrerequisite[0];
    public bool RequiresMasteryToken;

    public bool PrerequisitesMet
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            foreach (DungeonPrerequisite prerequisite in prerequisites) if (prerequisite != null && !prerequisite.CheckConditionsFulfilled()) return false;
            if (RequiresMasteryToken && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null) return GameManager.Instance.PrimaryPlayer.MasteryTokensCollectedThisRun > 0;
            return true;
        }
    }
}
