// Stand-in for the game's save system: JSON files per slot under SavePath, the game stats save and the options save.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using FullInspector;
using UnityEngine;

public class SaveManager
{
    public enum SaveSlot { A, B, C }

    /// <summary>A kind of save file; the slot letter fills the pattern.</summary>
    public class SaveType
    {
        public string filePattern;
        public SaveType(string filePattern) { this.filePattern = filePattern; }
        public string FileName(SaveSlot slot) { return string.Format(filePattern, slot); }
    }

    public static SaveType GameSave = new SaveType("Slot{0}.save");
    public static SaveType OptionsSave = new SaveType("Slot{0}.options");
    public static SaveSlot CurrentSaveSlot = SaveSlot.A;
    public static string SavePath;
    public static string OldSavePath;
    public static bool PreventMidgameSaveDeletionOnExit;
    public static bool Initialized { get; private set; }

    /// <summary>Picks the save folder (the engine's data path unless one was set), creates it and loads stats and options from it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Init()
    {
        if (string.IsNullOrEmpty(SavePath)) SavePath = Application.persistentDataPath;
        if (string.IsNullOrEmpty(OldSavePath)) OldSavePath = SavePath;
        Directory.CreateDirectory(SavePath);
        Initialized = true;
        GameStatsManager.Load();
        GameManager.Options = GameOptions.Load();
    }

    public static string PathFor(SaveType saveType) { return Path.Combine(SavePath ?? Application.persistentDataPath, saveType.FileName(CurrentSaveSlot)); }

    /// <summary>Writes the object as JSON to the save file of its kind in the current slot.</summary>
    public static bool Save<T>(T obj, SaveType saveType)
    {
        try
        {
            string path = PathFor(saveType);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, SerializationHelpers.SerializeToContent<T, FullSerializerSerializer>(obj));
            return true;
        }
        catch (Exception e) { Debug.LogWarning("Save failed: " + e.Message); return false; }
    }

    /// <summary>Reads the save file of that kind from SavePath (or OldSavePath); false when there is none or it does not parse.</summary>
    public static bool Load<T>(SaveType saveType, out T obj)
    {
        obj = default(T);
        foreach (string folder in new[] { SavePath, OldSavePath })
        {
            if (string.IsNullOrEmpty(folder)) continue;
            string path = Path.Combine(folder, saveType.FileName(CurrentSaveSlot));
            if (!File.Exists(path)) continue;
            try { obj = SerializationHelpers.DeserializeFromContent<T, FullSerializerSerializer>(File.ReadAllText(path)); return obj != null; }
            catch (Exception e) { Debug.LogWarning("Load failed: " + e.Message); return false; }
        }
        return false;
    }
}
