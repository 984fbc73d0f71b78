using System;
using System.Collections;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

internal static partial class MessageHelper
{
    // The warden chat box: the text is typed out at RevealSpeed characters a second and stays up
    // for the given seconds once complete. The next warden message, from whichever mod, stops this
    // one's typing through the routine kept in the AppDomain.
    private static bool Warden(string text, float seconds)
    {
        PlayerGuiLayer? layer = GuiManager.PlayerLayer;
        PUI_WardenIntel? box = layer?.m_wardenIntel;
        if (layer == null || box == null) return false;

        float now = Time.time;
        // A recorded routine is stopped only while its message could still be up; StaleMargin
        // past its end, the record is of a routine that already finished.
        if (Routine != IntPtr.Zero && now < UpUntil + StaleMargin)
            layer.StopCoroutine(new Coroutine(Routine));
        float until = now + text.Length / RevealSpeed + seconds;
        UpUntil = until;
        Routine = layer.StartCoroutine(TypeOut(box, text, until).WrapToIl2Cpp()).Pointer;
        return true;
    }

    private static IEnumerator TypeOut(PUI_WardenIntel box, string text, float until)
    {
        box.SetVisible(true);
        float start = Time.time;
        int shown = 0;
        while (shown < text.Length)
        {
            // At least one more character a frame, however short the frame.
            shown = Math.Min(text.Length, Math.Max(shown + 1, (int)((Time.time - start) * RevealSpeed)));
            box.SetIntelText(text.Substring(0, shown));
            yield return null;
        }
        while (Time.time < until) yield return null;
        // A later message has moved UpUntil on and owns the box now.
        if (UpUntil <= until) box.SetVisible(false);
    }
}
