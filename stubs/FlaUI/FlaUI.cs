// Stand-in for FlaUI (FlaUI.Core and FlaUI.UIA3), which is not served here. UI Automation itself
// cannot be had on this machine, so this answers as a desktop whose UI Automation exposes no
// focused element: FocusedElement() is null and the callers' own fallbacks (the clipboard copy,
// "no reading") run. Only the members NorneVik calls are here.

namespace FlaUI.Core.Definitions
{
    /// <summary>The control types the callers compare against.</summary>
    public enum ControlType { Unknown, ComboBox, Edit }
}

namespace FlaUI.Core
{
    /// <summary>A property value read from an element; ValueOrDefault when it is unsupported.</summary>
    public sealed class AutomationProperty<T>(T value)
    {
        public T ValueOrDefault { get; } = value;
    }

    /// <summary>A pattern an element may or may not support.</summary>
    public sealed class AutomationPattern<T>(T? pattern) where T : class
    {
        public bool TryGetPattern(out T pattern1)
        {
            pattern1 = pattern!;
            return pattern is not null;
        }
    }

    /// <summary>The shared base of an automation: which element has the keyboard focus.</summary>
    public abstract class AutomationBase : IDisposable
    {
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(2);
        public TimeSpan TransactionTimeout { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>The focused element, or null: this desktop exposes none.</summary>
        public virtual AutomationElements.AutomationElement? FocusedElement() => null;

        public void Dispose() { }
    }
}

namespace FlaUI.Core.Patterns
{
    public interface ITextRange
    {
        string GetText(int maxLength);
    }

    public interface ITextPattern
    {
        ITextRange[] GetSelection();
    }

    public interface IValuePattern
    {
        AutomationProperty<string> Value { get; }
    }
}

namespace FlaUI.Core.AutomationElements
{
    using FlaUI.Core.Definitions;
    using FlaUI.Core.Patterns;

    /// <summary>The properties the callers read.</summary>
    public sealed class AutomationElementProperties(
        ControlType controlType, int[] runtimeId, int processId, bool isPassword)
    {
        public AutomationProperty<ControlType> ControlType { get; } = new(controlType);
        public AutomationProperty<int[]> RuntimeId { get; } = new(runtimeId);
        public AutomationProperty<int> ProcessId { get; } = new(processId);
        public AutomationProperty<bool> IsPassword { get; } = new(isPassword);
    }

    /// <summary>The patterns the callers ask for.</summary>
    public sealed class AutomationElementPatterns(ITextPattern? text, IValuePattern? value)
    {
        public AutomationPattern<ITextPattern> Text { get; } = new(text);
        public AutomationPattern<IValuePattern> Value { get; } = new(value);
    }

    /// <summary>One element of the automation tree.</summary>
    public class AutomationElement(AutomationElementProperties properties, AutomationElementPatterns patterns)
    {
        public AutomationElementProperties Properties { get; } = properties;
        public AutomationElementPatterns Patterns { get; } = patterns;
    }
}

namespace FlaUI.UIA3
{
    /// <summary>The UIA3 automation: on this desktop it has no focused element to offer.</summary>
    public sealed class UIA3Automation : FlaUI.Core.AutomationBase
    {
    }
}
