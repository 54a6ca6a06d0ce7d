using System;
using System.Linq;
using NorneVik.Core;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;

namespace NorneVik.Platform;

/// <summary>
/// The keyboard-focused UI Automation element — wherever the caret is. Built on the
/// FlaUI.UIA3 wrapper. Shared by the correction session and the paste's verification
/// readback.
/// </summary>
public static class FocusedField
{
    /// <summary>
    /// Created lazily, so the COM automation object is only built on the first read and then shared
    /// by every caller.
    /// </summary>
    private static readonly Lazy<UIA3Automation> Automation = new(() =>
    {
        var a = new UIA3Automation();
        // Short timeouts: a frozen host must not freeze the settle that is waiting on this reading.
        try
        {
            // Setting the timeouts can throw; the automation object is still returned and used
            // with its default timeouts.
            a.ConnectionTimeout = Timeout;
            a.TransactionTimeout = Timeout;
        }
        catch (Exception e) { Log.Info("Paste", "UI Automation timeouts not set: " + e.Message); }
        return a;
    });

    public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);
    private const int MaxProbeChars = 19_999;

    /// <summary>Null when there is no focused element or UI Automation cannot answer.</summary>
    public static AutomationElement? Element()
    {
        try { return Automation.Value.FocusedElement(); }
        catch (Exception) { return null; }      // ElementNotAvailable: no focus, or a frozen host
    }

    /// <summary>Password fields — never read.</summary>
    public static bool IsSecure(AutomationElement element) => ContextSnapshot.IsPassword(element);

    /// <summary>The element's readable value, or null — the caller distinguishes "no value"
    /// from "can't read"; this adapter collapses both, which is all the edit watcher needs.</summary>
    public static string? Value(AutomationElement element) => ContextSnapshot.ValueOf(element);

    /// <summary>Whether the element is an edit field or a combo box — the kinds whose value a
    /// paste changes; anything else that answers (ribbons, buttons, the tab strip) is control
    /// chrome.</summary>
    private static bool IsTextField(AutomationElement element)
    {
        try
        {
            var type = element.Properties.ControlType.ValueOrDefault;
            return type == ControlType.ComboBox || type == ControlType.Edit;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The field's identity and readable value, for the settle's readings and their
    /// comparison. The value is null for elements that are not text fields, for password
    /// fields, for unreadable ones, and for values longer than <see cref="MaxProbeChars"/>.
    /// </summary>
    public static PasteRoute.FieldProbe? Probe()
    {
        var element = Element();
        if (element is null) return null;
        string id;
        try
        {
            var runtimeId = element.Properties.RuntimeId.ValueOrDefault;
            // Without a runtime id the probe cannot tell one field from another, so it reports no
            // reading at all.
            if (runtimeId is not { Length: > 0 }) return null;   // window without identity: genuinely ambiguous
            id = string.Join('.', runtimeId);
        }
        catch (Exception) { return null; }      // element went stale between the two calls
        // Only edit fields and combo boxes are read, so chrome that answers with a value cannot
        // pass for the paste having landed.
        var value = IsTextField(element) && !IsSecure(element) ? Value(element) : null;
        return new PasteRoute.FieldProbe(id,
            value is { Length: > MaxProbeChars } ? null : value);
    }
}
