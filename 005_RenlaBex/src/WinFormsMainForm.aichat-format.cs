/*
 * Keeps per-conversation choices in the form's settings under a key built from the owning user and
 * a conversation id. It captures the login generation and session when created. Writes are skipped
 * once either has moved on.
 */
namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private sealed class AiConversationModelScope
    {
        public int generation;
        public UserSession ownerSession;
        public WinFormsMainForm form;

        internal bool IsCurrentAccount()
        {
            return generation == Volatile.Read(ref form._accountLoginGeneration)
                && form._userSession != null
                && form._userSession.Username.Equals(ownerSession.Username, StringComparison.OrdinalIgnoreCase);
        }

        internal string ConversationKey(long id)
        {
            // Username "Alice" and id 7 give "alice:7". Lowercasing matches the case-insensitive
            // user check in IsCurrentAccount.
            return ownerSession.Username.ToLowerInvariant() + ":" + id.ToString();
        }

        internal string? SavedModel(long id)
        {
            IReadOnlyDictionary<string, string>? models = form._settings.AiConversationModels;
            if (models == null) return null;
            return models.GetValueOrDefault(ConversationKey(id));
        }

        internal void SaveModel(long id, string choice)
        {
            if (!IsCurrentAccount()) return;
            // The stored map is copied and the settings record is replaced through a
            // with-expression rather than edited in place.
            Dictionary<string, string> models = form._settings.AiConversationModels?
                .ToDictionary(pair => pair.Key, pair => pair.Value)
                ?? new Dictionary<string, string>();
            models[ConversationKey(id)] = choice;
            form._settings = form._settings with { AiConversationModels = models };
            try
            {
                // If saving fails, the in-memory choice stays in effect and only a notice is
                // shown.
                form._dataStore.SaveSettings(form._settings);
            }
            catch (Exception)
            {
                ThemedMessageBox.Show(form, "无法保存模型选择，下次打开可能恢复默认模型。", "AI聊天",
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        }
    }
}
