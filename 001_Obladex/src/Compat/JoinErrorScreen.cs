/*
 * The start screen's connection-failed panel after the server refused the join: it shows the
 * problems the server sent (Pure JoinReport) and a Copy list button that copies the full list.
 */
using Obladex.Core;
using Obladex.Pure;
using Obladex.UI;
using TMPro;
using UnityEngine;

namespace Obladex.Compat;

internal static class JoinErrorScreen
{
    /// <summary>The last refusal the server sent, set by ModCompat.</summary>
    internal static RejectBlock Last;

    private const string Name = "ObladexJoinReport";

    /// <summary>Fills the panel with the last refusal; copyButton adds the Copy list button.</summary>
    internal static void Update(FejdStartup screen, bool copyButton)
    {
        if (screen == null || screen.m_connectionFailedPanel == null || Last == null) return;
        Transform panel = screen.m_connectionFailedPanel.transform;
        Transform old = panel.Find(Name);
        if (old != null) Object.Destroy(old.gameObject);
        var root = new GameObject(Name, typeof(RectTransform));
        root.transform.SetParent(panel, false);
        TextMeshProUGUI text = GameUI.CreateText(root.transform, JoinReport.ScreenText(Last.Problems));
        text.name = "Problems";
        RejectBlock shown = Last;
        if (copyButton)
            GameUI.CreateButton(root.transform, "Copy list", () => ObladexReport.CopyToClipboard(JoinReport.ClipboardText(shown.Problems, null, shown.ProblemsTruncated, false)));
    }
}
