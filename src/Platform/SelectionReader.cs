using System;
using System.Threading.Tasks;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Patterns;
using System.Linq;

namespace NorneVik.Platform
{
    using Core;
    
    /// <summary>Reads the selection from the frontmost app: UI Automation first, then a copy through the clipboard.</summary>
    public static class SelectionReader
    {
        /// <summary>Whatever is selected in the app in front, or null.</summary>
        public static Task<Selection> ReadAsync() => Task.Run<Selection>(async () =>
        {
            // The window in front now; the clipboard route checks it is still in front after the copy.
            var front = ForegroundApp.Current();
            // A zero window handle means nothing is in front to read from.
            if (front is not { Window: var window and not 0 }) return null;
            
            // UI Automation is asked first; when it yields no text, the copy through the clipboard is tried.
            var focused = FocusedElementOf(front.ProcessId);
            if (focused != null)
            {
                // A password field is never read.
                if (ContextSnapshot.IsPassword(focused)) { Log.Info("Selection", "Focused field is a password field; not reading it"); return null; }
                
                // Whitespace-only text from UI Automation falls through to the clipboard copy.
                if (SelectedText(focused) is { } viaAutomation && !string.IsNullOrWhiteSpace(viaAutomation))
                {
                    Log.Info("Selection", $"Selection read from UI Automation ({viaAutomation.Length} chars)");
                    // The element is kept so write-back can read the selection again through it.
                    return new Selection(viaAutomation, window, front.ProcessId, focused);
                }
            }
            
            var copied = await CopySelectionAsync(front.Exe);
            if (copied == null) { Log.Info("Selection", "No selection: UI Automation had none and Ctrl+C produced nothing"); return null; }
            // Focus moved during the copy, so the text may belong to another window; it is
            // dropped.
            if (ForegroundApp.Window() != window) return null;
            
            Log.Info("Selection", $"Selection read from the clipboard ({copied.Length} chars)");
            return new Selection(copied, window, front.ProcessId, null);
        });
        
        /// <summary>Replaces the selection by pasting over it, but only if the same window is still in front and the same text is
        /// still selected. The selection is read again through its UI Automation element when there is one, otherwise by a copy.</summary>
        public static Task<bool> ReplaceIfUnchangedAsync(Selection selection, string text) => Task.Run<bool>(async () =>
        {
            // The selection must still be in the app it came from, or the paste lands in whatever has focus instead.
            if (ForegroundApp.Window() != selection.Window)
            {
                Log.Info("Selection", "Transform write-back skipped: the window in front changed");
                return false;
            }
            
            string after = null;
            // With a tracked element no copy is tried, even if it now reads nothing. A null
            // reading then fails CanWriteBack.
            if (selection.Element is { } tracked) after = SelectedText(tracked);
            if (string.IsNullOrEmpty(after) && selection.Element == null)
                after = await CopySelectionAsync(ForegroundApp.Current()?.Exe);
            
            // The window is checked again here because the copy above can take up to 600 ms.
            if (!SelectionRules.CanWriteBack(selection.Window, ForegroundApp.Window(), selection.Text, after))
            {
                Log.Info("Selection", "Transform write-back skipped: the selection changed");
                return false;
            }
            // Modifiers may have been pressed again since the read and would change the paste
            // chord.
            if (!await WaitForModifiersReleasedAsync()) return false;
            
            // Paste into the window the selection came from; success means the paste landed. Never retried.
            if (!(await CursorPaster.PasteAsync(text, new ForegroundApp.Snapshot(selection.Window, selection.ProcessId, null), "transform")).Landed) return false;
            Log.Info("Selection", "Replaced the selection by pasting over it");
            return true;
        });
        
        private static async Task<string> CopySelectionAsync(string exe)
        {
            // A modifier still held would change what the chord does, so wait for it to come up and give up if it doesn't.
            if (!await WaitForModifiersReleasedAsync())
            {
                Log.Notice("Selection", "Modifiers still held; not sending a copy");
                return null;
            }
            
            // Put back once the reading is over, whether or not there was a reading — reading a selection must not cost the user's
            // clipboard.
            var saved = Clipboard.Snapshot();
            // Taken before the chord is sent; any later change of the sequence number is taken as
            // the copy.
            var before = GetClipboardSequenceNumber();
            
            // Terminals read Ctrl+C as an interrupt, so they are sent Ctrl+Insert instead.
            var chord = SelectionRules.CopyKey(exe);
            var sent = OwnInput.SendKeys(
                (Interop.VK_CONTROL, true),
                (chord == SelectionRules.CopyChord.CtrlInsert ? Interop.VK_INSERT : Interop.VK_C, true),
                (chord == SelectionRules.CopyChord.CtrlInsert ? Interop.VK_INSERT : Interop.VK_C, false),
                (Interop.VK_CONTROL, false));
            // A partial send is only logged; the polling below decides whether anything was
            // copied.
            if (sent != 4) Log.Error("Selection", $"SendInput sent {sent} of 4 events");
            
            string copied = null;
            var after = before;
            var deadline = DateTime.UtcNow + CopyTimeout;
            // Polls every 20 ms for up to 600 ms, about 30 checks, and stops at the first change
            // of the sequence number.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(CopyPoll);
                after = GetClipboardSequenceNumber();
                if (after != before) { await Task.Delay(CopyPoll); copied = Clipboard.GetText(); break; }
            }
            
            // Restored on every path past the snapshot, including a timeout with nothing copied.
            Clipboard.Restore(saved);
            
            // Nothing copied, or only whitespace, means nothing was selected.
            return SelectionRules.AcceptCopy(before, after, copied);
        }
        
        /// <summary>Waits for the modifiers to come up before a chord is synthesized. Gives up after two seconds.</summary>
        private static async Task<bool> WaitForModifiersReleasedAsync()
        {
            var deadline = DateTime.UtcNow + ModifierWait;
            while (AnyModifierDown())
            {
                // Checked every 20 ms, so about 100 checks in the two seconds.
                if (DateTime.UtcNow >= deadline) return false;
                await Task.Delay(20);
            }
            return true;
        }
        
        /// <summary>Whether Shift, Control, Alt or a Windows key is held right now.</summary>
        private static bool AnyModifierDown() =>
            new[] { Interop.VK_SHIFT, Interop.VK_CONTROL, Interop.VK_MENU, Interop.VK_LWIN, Interop.VK_RWIN }
                .Any(vk => (HookCore.Interop.GetAsyncKeyState(vk) & 0x8000) != 0);
        
        private static AutomationElement FocusedElementOf(uint pid)
        {
            try
            {
                var element = ContextSnapshot.Automation.Value.FocusedElement();
                if (element == null) return null;
                // Only an element owned by the process in front counts.
                var ownerPid = element.Properties.ProcessId.ValueOrDefault;
                // A process id of zero, which is unknown, is accepted rather than rejected.
                if (ownerPid != 0 && ownerPid != pid) return null;
                return element;
            }
            catch (Exception ex) { Log.Info("Selection", $"UI Automation unavailable: {ex.Message}"); return null; }
        }
        
        /// <summary>The selected text through the UI Automation text pattern, or null when the element exposes none or nothing
        /// is selected.</summary>
        private static string SelectedText(AutomationElement element)
        {
            try
            {
                if (!element.Patterns.Text.TryGetPattern(out var text)) return null;
                
                var ranges = text.GetSelection();
                if (ranges == null || ranges.Length == 0) return null;
                
                const int EntireRange = -1;
                // Several selected ranges are joined with no separator between them.
                var combined = string.Concat(ranges.Select(r => r.GetText(EntireRange)));
                // Empty text becomes null, so callers treat it as nothing selected.
                return combined.Length == 0 ? null : combined;
            }
            catch (Exception) { return null; }
        }
        #region Interop
        
        private static class Interop
        {
            public const ushort VK_SHIFT   = 0x10;
            public const ushort VK_CONTROL = 0x11;
            public const ushort VK_MENU    = 0x12;
            public const ushort VK_LWIN    = 0x5B;
            public const ushort VK_RWIN    = 0x5C;
            public const ushort VK_C       = 0x43;
            public const ushort VK_INSERT  = 0x2D;
        }
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();
        #endregion
        /// <summary>A selection that was read.</summary>
        /// <param name="Text">The selected text.</param>
        /// <param name="Window">The window that was frontmost when the read was triggered — what the transformed text is pasted back into.</param>
        /// <param name="ProcessId">The process that owns that window.</param>
        /// <param name="Element">The UI Automation element the selection was read from, or null when it was read by a copy.</param>
        public sealed record Selection(string Text, nint Window, uint ProcessId, AutomationElement Element);
        
        private static readonly TimeSpan CopyTimeout = TimeSpan.FromMilliseconds(600);
        private static readonly TimeSpan CopyPoll    = TimeSpan.FromMilliseconds(20);
        private static readonly TimeSpan ModifierWait = TimeSpan.FromSeconds(2);
    }
}
