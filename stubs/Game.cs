// Stand-in for the game's own classes that the plug-in calls. The UI prints what it would
// show, once each time the text changes.
using System;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

public class NetworkManager
{
    // Not inlined, so the Harmony prefix takes even in callers compiled before the patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMasterClientSwitched(Player _newMasterClient) =>
        Console.WriteLine("NetworkManager.OnMasterClientSwitched ran");
}

public class BigMessageUI
{
    public static BigMessageUI instance;
    public Vector2 showPosition;
    string shown;

    public void BigMessage(string message, string emoji, float size, Color mainColor, Color flashColor)
    {
        if (message + size != shown) Console.WriteLine($"BigMessageUI: {message} ({size})");
        shown = message + size;
    }
}

public class MenuManager
{
    public static MenuManager instance;
    string shown;

    public void PagePopUp(string header, Color headerColor, string body, string button, bool richText)
    {
        if (body != shown) Console.WriteLine($"MenuManager pop-up: {header}: {body}");
        shown = body;
    }
}
