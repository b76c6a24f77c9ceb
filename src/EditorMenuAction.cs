using BepInEx.Configuration;

namespace DynamicBridges
{
    /// <summary>
    /// A bool config entry used as a one-shot button: checking it asks for the action once.
    /// </summary>
    internal sealed class EditorMenuAction
    {
        private readonly ConfigEntry<bool> entry;

        internal EditorMenuAction(ConfigEntry<bool> entry)
        {
            this.entry = entry;
        }

        // True once after the entry is checked; the entry is unchecked again.
        internal bool Consume()
        {
            if (!entry.Value) return false;
            entry.Value = false;
            return true;
        }
    }
}
