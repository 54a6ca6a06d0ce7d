namespace NorneVik.Core;

/// <summary>
/// Maps the transforms (<c>nativize</c>, <c>polish</c>, <c>prompt</c>) onto the
/// typed tip-system enums. Kept in one place so a new transform only has to be
/// wired once.
/// </summary>
public static class TipTransforms
{
    /// <summary>Every per-transform tip, in display order.</summary>
    public static readonly TipTransform[] All = { TipTransform.Polish, TipTransform.Prompt, TipTransform.Nativize };

    /// <summary>
    /// The discard arm makes Nativize the fallback, so every TipTransform value yields a tip id and
    /// the switch never throws.
    /// </summary>
    public static ProTipId TipId(this TipTransform t) => t switch
    {
        TipTransform.Polish => ProTipId.TransformPolish,
        TipTransform.Prompt => ProTipId.TransformPrompt,
        _                   => ProTipId.TransformNativize,
    };

    public static TipEventKind UsedKind(this TipTransform t) => t switch
    {
        TipTransform.Polish => TipEventKind.PolishUsed,
        TipTransform.Prompt => TipEventKind.PromptUsed,
        _                   => TipEventKind.NativizeUsed,
    };

    /// <summary>
    /// Anything other than Polish or Prompt, including an undefined enum value, maps to Nativize
    /// rather than throwing, so a new TransformKind member silently becomes Nativize until wired
    /// here.
    /// </summary>
    public static TipTransform Tip(this TransformKind kind) => kind switch
    {
        TransformKind.Polish => TipTransform.Polish,
        TransformKind.Prompt => TipTransform.Prompt,
        _                    => TipTransform.Nativize,
    };

    /// <summary>
    /// Inverse of Tip for the three defined values; Kind(Tip(k)) returns k only when k is Polish,
    /// Prompt or Nativize.
    /// </summary>
    public static TransformKind Kind(this TipTransform t) => t switch
    {
        TipTransform.Polish  => TransformKind.Polish,
        TipTransform.Prompt  => TransformKind.Prompt,
        _                    => TransformKind.Nativize,
    };
}
