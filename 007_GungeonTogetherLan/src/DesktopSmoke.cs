/*
 * Keeps a test instance windowed at 800×600, running at 60 fps without vsync while unfocused, with
 * a free cursor and muted audio. Awake applies these settings and finds this process's window
 * through Win32 calls. LateUpdate re-applies the mute and cursor every frame, and once per real
 * second sets the game's focus flag, retries the window search, re-forces the resolution and
 * recomputes Verified.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan;

// Desktop smoke-test helper: keeps this process in a non-activating 800×600 window
// at the bottom of the window order, running in the background with its own audio muted.
internal sealed class DesktopSmoke : MonoBehaviour
{
    /// <summary>
    /// EnumWindows calls this for each top-level window; returning false stops the enumeration.
    /// </summary>
    private delegate bool WindowCallback(IntPtr handle,IntPtr parameter);

    [DllImport("user32")]
    private static extern int GetWindowLong(IntPtr window,int index);
    [DllImport("user32")]
    private static extern int SetWindowLong(IntPtr window,int index,int value);
    [DllImport("user32")]
    private static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,
        int height,uint flags);
    [DllImport("user32")]private static extern IntPtr GetForegroundWindow();
    [DllImport("user32")]private static extern bool EnumWindows(WindowCallback callback,
        IntPtr parameter);
    [DllImport("user32")]
    private static extern uint GetWindowThreadProcessId(IntPtr handle,out uint process);
    [DllImport("user32",CharSet=CharSet.Unicode)]
    private static extern int GetClassName(IntPtr handle,StringBuilder name,int size);
    [DllImport("kernel32")]private static extern uint GetCurrentProcessId();

    private IntPtr window;
    private float nextCheck;
    public bool Verified{get;private set;}

    private void Awake()
    {
        Application.runInBackground=true;
        Application.targetFrameRate=60;
        QualitySettings.vSyncCount=0;
        Screen.SetResolution(800,600,false);
        Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
        ConfigureWindow();
    }

    private void ConfigureWindow()
    {
        uint current=GetCurrentProcessId();
        // Picks the first top-level window that belongs to this process and has the class
        // UnityWndClass. Any other window returns true so the search continues.
        EnumWindows(delegate(IntPtr handle,IntPtr parameter)
        {
            uint process;GetWindowThreadProcessId(handle,out process);
            if(process!=current)return true;
            var name=new StringBuilder(128);GetClassName(handle,name,name.Capacity);
            if(name.ToString()!="UnityWndClass")return true;
            window=handle;
            return false;
        },IntPtr.Zero);
        // If no window was found, LateUpdate retries the search on each one-second check.
        if(window==IntPtr.Zero)return;
        int style=GetWindowLong(window,-20);  // GWL_EXSTYLE
        SetWindowLong(window,-20,style|0x08000000); // WS_EX_NOACTIVATE
        SetWindowPos(window,new IntPtr(1),20,20,0,0,0x0051); // HWND_BOTTOM
    }

    private void LateUpdate()
    {
        AudioListener.pause=true;AudioListener.volume=0;
        Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
        // The throttle uses real time, so it is unaffected by time scale or pausing.
        if(Time.realtimeSinceStartup<nextCheck)return;
        nextCheck=Time.realtimeSinceStartup+1f;
        if(GameManager.HasInstance)AccessTools.Field(typeof(GameManager),"m_applicationHasFocus")
            .SetValue(GameManager.Instance,true);  // keep the real Unity/game loop alive
        if(window==IntPtr.Zero)ConfigureWindow();
        // A margin of 20 pixels over 800×600 is tolerated before the resolution is forced again.
        if(Screen.fullScreen||Screen.width>820||Screen.height>620)Screen.SetResolution(800,600,false);
        // Verified is true only when the window was found, the game is windowed within the bounds,
        // the cursor is unlocked, and the window is not in the foreground.
        Verified=window!=IntPtr.Zero&&!Screen.fullScreen&&Screen.width<=820&&Screen.height<=620&&
            Cursor.lockState==CursorLockMode.None&&GetForegroundWindow()!=window;
    }
}
