/*
 * Maps each TransformKind to its wire tag, shortcut binding, the title, tagline and blurb strings
 * fetched through L.T, and a fixed English example sentence. Every switch lists Polish and Prompt
 * explicitly and sends any other value to the Nativize arm, so an added enum member would get
 * Nativize's answers everywhere.
 */
namespace NorneVik.Core;

/// <summary>
/// Page copy for the three selection transforms.
/// </summary>
public static class TransformInfo
{
    /// <summary>The backend's kind tag — the wire form.</summary>
    public static string WireValue(this TransformKind kind) => kind switch
    {
        TransformKind.Polish => "polish",
        TransformKind.Prompt => "prompt",
        _ => "nativize",
    };

    /// <summary>
    /// Uses the same fallback as WireValue, so a kind that is sent as "nativize" also gets the
    /// Nativize shortcut.
    /// </summary>
    public static ShortcutBinding Binding(this TransformKind kind) => kind switch
    {
        TransformKind.Polish => ShortcutBinding.Polish,
        TransformKind.Prompt => ShortcutBinding.Prompt,
        _ => ShortcutBinding.Nativize,
    };

    /// <summary>
    /// Keys follow the pattern transform.&lt;name&gt;.title; the default arm uses the nativize key.
    /// </summary>
    public static string Title(this TransformKind kind) => kind switch
    {
        TransformKind.Polish => L.T("transform.polish.title"),
        TransformKind.Prompt => L.T("transform.prompt.title"),
        _ => L.T("transform.nativize.title"),
    };

    /// <summary>
    /// Same key pattern and nativize fallback as Title, with the tagline suffix.
    /// </summary>
    public static string Tagline(this TransformKind kind) => kind switch
    {
        TransformKind.Polish => L.T("transform.polish.tagline"),
        TransformKind.Prompt => L.T("transform.prompt.tagline"),
        _ => L.T("transform.nativize.tagline"),
    };

    /// <summary>
    /// Same key pattern and nativize fallback, with the blurb suffix.
    /// </summary>
    public static string Blurb(this TransformKind kind) => kind switch
    {
        TransformKind.Polish => L.T("transform.polish.blurb"),
        TransformKind.Prompt => L.T("transform.prompt.blurb"),
        _ => L.T("transform.nativize.blurb"),
    };

    /// <summary>"Like this:" — the input half of the contrast, an English example sentence per
    /// transform.</summary>
    public static string Example(this TransformKind kind) => kind switch
    {
        TransformKind.Polish => "hey so about the deck i added some slides but im not sure if they go with your part. maybe we should remove the market thing?",
        // The ingredients — rambling, no goal — so the card demonstrates the move.
        TransformKind.Prompt => "ok so I want like a script that goes through my downloads folder and um moves the pdfs somewhere by year I guess, and don't touch anything else",
        _ => "I am very interesting in this position and I would like to discuss about it with you at your earliest convenient.",
    };

    /// <summary>
    /// Holds the three kinds in the order Polish, Prompt, Nativize.
    /// </summary>
    public static readonly TransformKind[] All =
        { TransformKind.Polish, TransformKind.Prompt, TransformKind.Nativize };
}
