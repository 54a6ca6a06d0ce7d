/*
 * Describes which surface is current as an immutable value, with a factory for each kind and a
 * StatusLook for the pointer's orientation while a status shows. Value does double duty: it holds
 * progress for Wake and width for Recording and Celebration. Message and Status are set only by
 * their own factories. SurfaceItems maps the two circle items to the message controls they
 * deliver.
 */
using Avalonia;

namespace NorneVik.Core;

/// <summary>
/// The pointer's orientation whenever a status surface is current.
/// </summary>
public readonly record struct StatusLook(LookKind Kind, double T = 0, bool Pointed = false)
{
    /// <summary>
    /// Only Wake sets the progress T and only Alone sets Pointed; Rest and Open leave both at their
    /// defaults.
    /// </summary>
    public static StatusLook Wake(double t) => new(LookKind.Wake, t);
    public static StatusLook Alone(bool pointed) => new(LookKind.Alone, Pointed: pointed);
    public static readonly StatusLook Rest = new(LookKind.Rest);
    public static readonly StatusLook Open = new(LookKind.Open);
}

public readonly record struct SurfaceState(
    SurfaceKind Kind,
    double Value = 0,
    MessageSpec? Message = null,
    BarStatus? Status = null,
    StatusLook Look = default)
{
    public static readonly SurfaceState Hidden = new(SurfaceKind.Hidden);
    public static readonly SurfaceState Rest = new(SurfaceKind.Rest);
    public static readonly SurfaceState Open = new(SurfaceKind.Open);
    public static SurfaceState Wake(double t) => new(SurfaceKind.Wake, t);
    public static SurfaceState Recording(double width) => new(SurfaceKind.Recording, width);
    public static SurfaceState Of(MessageSpec message) => new(SurfaceKind.Message, Message: message);
    /// <summary>Replace the status <i>and</i> its look together.</summary>
    public static SurfaceState StatusAt(BarStatus status, StatusLook look) =>
        new(SurfaceKind.Status, Status: status, Look: look);
    public static readonly SurfaceState AllClear = new(SurfaceKind.AllClear);
    public static SurfaceState Celebration(double width) => new(SurfaceKind.Celebration, width);

    /// <summary>From the threshold stage: level 0 is rest, otherwise open or wake.</summary>
    public static SurfaceState Of(BarStage stage) =>
        stage.Level == 0 ? Rest : stage.IsOpen ? Open : Wake(stage.T);

    // ── the pointer's answers ──
    // Which surfaces the bar's own pointer code still acts on.
    public bool AnswersBarPointer => Kind switch
    {
        SurfaceKind.Rest or SurfaceKind.Wake or SurfaceKind.Open => true,
        SurfaceKind.Status => Look.Kind is not LookKind.Alone, // a pushed bar does not answer the pointer
        _ => false,
    };

    /// <summary>
    /// Wake prints up to three decimals, while recording and celebration widths print one, for
    /// example wake(0.25) or recording(160). Kinds without a payload print their lowercase name,
    /// such as allclear.
    /// </summary>
    public override string ToString() => Kind switch
    {
        SurfaceKind.Wake => $"wake({Value:0.###})",
        SurfaceKind.Recording => $"recording({Value:0.#})",
        SurfaceKind.Message => $"message({Message})",
        SurfaceKind.Status => $"status({Status}, {Look})",
        SurfaceKind.Celebration => $"celebration({Value:0.#})",
        _ => Kind.ToString().ToLowerInvariant(),
    };
}

public static class SurfaceItems
{
    /// <summary>
    /// Mic and Translate are the only circles. Control returns null for every other item, and
    /// Circles lists the same two in the order Mic, Translate.
    /// </summary>
    public static bool IsCircle(this SurfaceItem item) => item is SurfaceItem.Mic or SurfaceItem.Translate;

    /// <summary>The voice-channel command each circle delivers.</summary>
    public static MessageControls? Control(this SurfaceItem item) => item switch
    {
        SurfaceItem.Mic => MessageControls.Mic,
        SurfaceItem.Translate => MessageControls.Translate,
        _ => null,
    };

    public static readonly SurfaceItem[] Circles = { SurfaceItem.Mic, SurfaceItem.Translate };
}
