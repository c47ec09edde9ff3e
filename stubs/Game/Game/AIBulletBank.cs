// Stand-in for an enemy's bullet bank: its named bullet prefabs, and the event raised for each bullet it fires.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AIBulletBank : BraveBehaviour
{
    [Serializable]
    public class Entry
    {
        public string Name = "";
        public GameObject BulletObject;
    }

    public const string DefaultBulletName = "default";
    public List<Entry> Bullets = new List<Entry>();
    public Action<string, Projectile> OnProjectileCreatedWithSource;

    public Entry GetBullet(string bulletName)
    {
        foreach (Entry entry in Bullets) if (entry != null && entry.Name == bulletName) return entry;
        return Bullets.Count > 0 && string.IsNullOrEmpty(bulletName) ? Bullets[0] : null;
    }

    /// <summary>Raised by the bank's owner when it fires a bullet of that name.</summary>
    public void RaiseProjectileCreated(string bulletName, Projectile projectile)
    {
        if (OnProjectileCreatedWithSource != null) OnProjectileCreatedWithSource(bulletName, projectile);
    }
}
