/*
 * Models each tip as a closed set of nested records carrying what its text needs. The private
 * constructor keeps any other type from deriving. Id maps each variant to its enum value, with
 * TransformOnBar delegating to TipTransforms. Def and Anchor both look up TipRegistry by that Id,
 * so an unmapped variant throws there too.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core
{
    public abstract record ProTip
    {
        public const int MaxWords = 3;

        private ProTip() { }
        public ProTipId Id => this switch
        {
            MixedLanguage => ProTipId.MixedLanguage,
            LongHold => ProTipId.LongHold,
            ClickToOpen => ProTipId.ClickToOpen,
            TransformsAfterSelection => ProTipId.TransformsAfterSelection,
            BarHandsFree => ProTipId.BarHandsFree,
            PasteFromBar => ProTipId.PasteFromBar,
            TranslateOnBar => ProTipId.TranslateOnBar,
            BarItself => ProTipId.BarItself,
            TransformOnBar t => TipTransforms.TipId(t.Transform),
            _ => throw new InvalidOperationException(),
        };
        public TipDef Def => TipRegistry.Def(this.Id);
        public ProTipAnchor Anchor => this.Def.Anchor;

        public sealed record MixedLanguage(string Language, IReadOnlyList<GapWord> Words) : ProTip
        {
            /// <summary>
            /// Compares Words element by element, where generated record equality would compare the
            /// list references.
            /// </summary>
            public bool Equals(MixedLanguage other) =>
                other is not null && this.Language == other.Language && this.Words.SequenceEqual(other.Words);

            /// <summary>
            /// Hashes only the word count, which equal Words sequences share, so the hash agrees
            /// with Equals.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(this.Language, this.Words.Count);
        }
        public sealed record LongHold(string Press, string Finish) : ProTip;
        public sealed record ClickToOpen : ProTip;
        public sealed record TransformsAfterSelection : ProTip;
        public sealed record BarHandsFree(string Press) : ProTip;
        public sealed record PasteFromBar : ProTip;
        public sealed record TranslateOnBar : ProTip;
        public sealed record BarItself(bool Translate) : ProTip;
        public sealed record TransformOnBar(TipTransform Transform) : ProTip;
    }
}
