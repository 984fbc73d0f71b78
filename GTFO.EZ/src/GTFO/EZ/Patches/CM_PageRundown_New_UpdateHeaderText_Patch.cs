using HarmonyLib;
using GTFO.EZ.Core;
using CellMenu;
using TMPro;
using UnityEngine;

namespace GTFO.EZ.Patches;

/// <summary>
/// Sets the appropriate text when the page loads.
/// </summary>
[HarmonyPatch(typeof(CM_PageRundown_New), nameof(CM_PageRundown_New.UpdateHeaderText))]
internal static class CM_PageRundown_New_UpdateHeaderText_Patch
{
    /// <summary>
    /// Separator for Split; only the text before the first break is kept.
    /// </summary>
    private static readonly string[] BreakTag = ["<br>"];

    [HarmonyPostfix]
    private static void Postfix(CM_PageRundown_New __instance)
    {
        TextMeshPro headerText = __instance.m_textRundownHeader;
        if (headerText == null) return;

        // `UpdateHeaderText` can run again, so a welcome message from a previous update has to
        // come off before this one is added, or each one would stack under the last.
        string baseText = headerText.text.Contains("<br>")
            ? headerText.text.Split(BreakTag, System.StringSplitOptions.None)[0]
            : headerText.text;
        // Example: a header "A<br>B" is cut back to "A", then becomes
        // "A<br><size=50%>message</size>", so the message sits on its own line at half size.
        headerText.SetText(baseText + "<br><size=50%>" + Plugin.EasterEggMessage + "</size>");
    }
}
